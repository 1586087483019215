/*
 * Callbacks from a verification terminal and the server's reply to it. BackInfo carries a face or
 * ID-card event and BackInfoYf a QR scan with its own temperature and image; both hold an
 * EventInfo whose healthInfo is what the terminal read itself. The server answers with
 * EventBackInfoJKM, which sets the colour, the spoken and shown text, and whether the relay opens.
 * JKM_JDD and JKM_JDD_Ret are the request and reply of a separate health-code lookup by ID number
 * and name.
 */
namespace Model.velvaRo
{
    /// <summary>终端事件回调 (face or ID-card event)</summary>
    public class BackInfo
    {
        public string ip { get; set; }
        public EventInfo @event { get; set; }
    }

    /// <summary>终端扫码回调 (QR event)</summary>
    public class BackInfoYf
    {
        public string QRdata { get; set; }
        public string temperature { get; set; }
        public string img { get; set; }
        /// <summary>
        /// A QR callback has temperature and img both at the top level and inside event, so a
        /// reader has to choose which pair to use.
        /// </summary>
        public EventInfo @event { get; set; }
    }

    /// <summary>识别事件: data is null for a face, set for an ID card</summary>
    public class EventInfo
    {
        public int eventType { get; set; }
        public string personId { get; set; }
        public string idcardNum { get; set; }
        public string idNumber { get; set; }
        public string name { get; set; }
        public string img { get; set; }
        /// <summary>
        /// temperature is text, such as "36.5", so it has to be parsed before any threshold test.
        /// </summary>
        public string temperature { get; set; }
        /// <summary>人证比对 1 一致, 2 不一致</summary>
        public int result { get; set; }
        public HealthInfoNew healthInfo { get; set; }
        public EventInfo_IDCardFace data { get; set; }
    }

    /// <summary>终端读到的健康码 (qrCodeStatus 00 绿, 01 黄, 10 红)</summary>
    public class HealthInfoNew
    {
        public string qrCodeStatus { get; set; }
        public string name { get; set; }
        public string idCard { get; set; }
        public string vaccinate { get; set; }
        public string nucleicStatus { get; set; }
        /// <summary>epoch ms</summary>
        public string nucleicDateTime { get; set; }
        /// <summary>
        /// nucleicDate sits beside nucleicDateTime as a separate field, and nothing here keeps the
        /// two in step.
        /// </summary>
        public string nucleicDate { get; set; }
    }

    /// <summary>给终端的应答</summary>
    public class EventBackInfoJKM
    {
        /// <summary>
        /// displayModColor takes the EnumColor names as text, so EnumColor.green.ToString() gives
        /// "green".
        /// </summary>
        public string displayModColor { get; set; }
        public string ttsModContent { get; set; }
        public string displayModContent { get; set; }
        public bool isOpenRelay { get; set; }
        public string name { get; set; }
        public string idCard { get; set; }
        public string imgBase64 { get; set; }
        public string qrCodeStatus { get; set; }
        public string nucleicDate { get; set; }
        public string nucleicStatus { get; set; }
        public string vaccinate { get; set; }
        public string vaccinateDate { get; set; }
    }

    /// <summary>JDD 健康码查询请求</summary>
    public class JKM_JDD
    {
        /// <summary>
        /// The constructor sets all four members, so a request is complete as soon as it is built.
        /// </summary>
        public JKM_JDD(string idNumber, string name, string machine_sn, string photoBase64)
        {
            this.idNumber = idNumber;
            this.name = name;
            this.machine_sn = machine_sn;
            this.photoBase64 = photoBase64;
        }

        public string idNumber { get; set; }
        public string name { get; set; }
        public string machine_sn { get; set; }
        public string photoBase64 { get; set; }
    }

    /// <summary>JDD 应答: code 99 成功; healthCode 1 绿, 3 红, 100 橙, 101 校验失败</summary>
    public class JKM_JDD_Ret
    {
        public int code { get; set; }
        public int healthCode { get; set; }
        public string name { get; set; }
        /// <summary>核酸检测结果, its name and time</summary>
        public string hsjcjg { get; set; }
        public string hsjcjgmc { get; set; }
        public string hsjcsj { get; set; }
    }

    /// <summary>displayModColor wire values</summary>
    public enum EnumColor
    {
        red,
        green,
        yellow
    }

    public enum EnumYzMethod
    {
        陌生人
    }
}
