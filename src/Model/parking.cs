/*
 * Messages for a car park link. The park sends checkKey to authenticate and heartbeat to stay
 * alive, each naming its parkid, and gets retCode back. The server pushes uploadwhitelist for
 * fixed cars and visitor for visitor cars, and the park answers with whitelist_sync or
 * visitor_sync. Both pushes and both answers carry a uuid, by which an answer can be matched to
 * its push.
 */
namespace Model.parking
{
    /// <summary>佳顺车场认证报文 {service:"checkKey", parkid}</summary>
    public class checkKey
    {
        public string parkid { get; set; }
    }

    /// <summary>佳顺车场心跳 {service:"heartbeat", parkid}</summary>
    public class heartbeat
    {
        public string parkid { get; set; }
    }

    /// <summary>认证回复</summary>
    public class retCode
    {
        public int result_code { get; set; }
    }

    /// <summary>车场对白名单下发的回复</summary>
    public class whitelist_sync
    {
        public string uuid { get; set; }
        public string card_id { get; set; }
        public string car_number { get; set; }
        public int result_code { get; set; }
        public string message { get; set; }
    }

    /// <summary>车场对访客下发的回复</summary>
    public class visitor_sync
    {
        public string parkid { get; set; }
        public string uuid { get; set; }
        public int result_code { get; set; }
        public string message { get; set; }
    }

    /// <summary>下发固定车(白名单)</summary>
    public class uploadwhitelist
    {
        /// <summary>
        /// The sender has to set service; the class does not fill it in, so a push left unset
        /// serializes it as null.
        /// </summary>
        public string service { get; set; }
        public string parkid { get; set; }
        public string uuid { get; set; }
        public string car_number { get; set; }
        public int car_type { get; set; }
        public int card_type { get; set; }
        public string startdate { get; set; }
        public string validdate { get; set; }
        /// <summary>
        /// cardmoney is a decimal while startdate and validdate are strings, so the date format is
        /// entirely the sender's choice.
        /// </summary>
        public decimal cardmoney { get; set; }
        public string period { get; set; }
        public string carusername { get; set; }
        public string carusertel { get; set; }
        public string drive_no { get; set; }
        public string address { get; set; }
        public string carlocate { get; set; }
        public string create_time { get; set; }
        public string modify_time { get; set; }
        public string @operator { get; set; }
        public int limitdaytype { get; set; }
        public string remark { get; set; }
        /// <summary>1 添加, 3 删除</summary>
        public int operate_type { get; set; }
    }

    /// <summary>下发访客车辆</summary>
    public class visitor
    {
        public string service { get; set; }
        public string uuid { get; set; }
        public string parkid { get; set; }
        public int visitor_id { get; set; }
        public string car_number { get; set; }
        public string mobile { get; set; }
        public string remark { get; set; }
        public int state { get; set; }
        public string begin_time { get; set; }
        public string end_time { get; set; }
        /// <summary>1 添加, 3 删除</summary>
        public int operate_type { get; set; }
    }
}
