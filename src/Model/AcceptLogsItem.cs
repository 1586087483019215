/*
 * Plain data classes with no behaviour: AcceptLogsItem carries one recognition record and holds a
 * HealthInfo in healthInfo, which stays null unless set, while EventInfo_IDCardFace is a separate
 * identity-card record with a photo.
 */
namespace Model
{
    /// <summary>
    /// 设备上传的识别记录
    /// </summary>
    public class AcceptLogsItem
    {
        public string sn { get; set; }
        public string user_id { get; set; }
        public string recog_time { get; set; }
        /// <summary>
        /// recog_type is an int, so it reads as 0 when unset, unlike the string fields, which read
        /// as null.
        /// </summary>
        public int recog_type { get; set; }
        public string photo { get; set; }
        /// <summary>
        /// photo, photoes and photos are three separate strings; nothing here links them, so each
        /// is set and read on its own.
        /// </summary>
        public string photoes { get; set; }
        public string photos { get; set; }
        public string temperature { get; set; }
        public HealthInfo healthInfo { get; set; }
    }

    /// <summary>
    /// 健康码信息 of a record
    /// </summary>
    public class HealthInfo
    {
        public string code { get; set; }
        public string qrCodeStatus { get; set; }
        public string vaccinate { get; set; }
        public string nucleicStatus { get; set; }
        public string nucleicDateTime { get; set; }
        public string nucleicDate { get; set; }
        public string idCard { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// 人证比对的身份证信息
    /// </summary>
    public class EventInfo_IDCardFace
    {
        public string idNumber { get; set; }
        public string name { get; set; }
        public string sex { get; set; }
        public string nation { get; set; }
        public string address { get; set; }
        public string photoPath { get; set; }
        /// <summary>
        /// photoPathBase64 is a separate string beside photoPath, and nothing here keeps the two in
        /// step.
        /// </summary>
        public string photoPathBase64 { get; set; }
    }
}
