/*
 * Heartbeat exchange of a pay terminal. The terminal sends its serial number and a batch of
 * Records, and the server replies with heartbeat_records_ret, which lists the taken records by id,
 * so each record's id is the key that ties the request to the reply.
 */
using System.Collections.Generic;

namespace Model.ObmebexCy
{
    /// <summary>消费机心跳, with the records it uploads</summary>
    public class heartbeat
    {
        public string transaction_id { get; set; }
        public string serialno { get; set; }
        /// <summary>
        /// wallet_consume_mode is a string here but an int on each Records entry, so the two values
        /// have to be converted separately.
        /// </summary>
        public string wallet_consume_mode { get; set; }
        public List<Records> records { get; set; }
    }

    /// <summary>一条消费机记录</summary>
    public class Records
    {
        /// <summary>
        /// id is the only member copied into heartbeat_records, so it has to be unique within one
        /// batch for the reply to name each record without doubt.
        /// </summary>
        public int id { get; set; }
        /// <summary>人员ID (EmpID)</summary>
        public string account_id { get; set; }
        /// <summary>考勤号</summary>
        public string emp_id { get; set; }
        public int consume_mode { get; set; }
        /// <summary>金额 (分)</summary>
        public decimal consume_money { get; set; }
        public string discount_money { get; set; }
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string like_id { get; set; }
        public string out_trade_id { get; set; }
        public string pay_mode { get; set; }
        /// <summary>0 在线, 1 离线, 2 超时, 3 异常</summary>
        public string result_code { get; set; }
        public string sign { get; set; }
        public string ver { get; set; }
        /// <summary>0 消费, 1 和 3 充值</summary>
        public int order_type { get; set; }
        public int wallet_consume_mode { get; set; }
        /// <summary>充值操作员: "考勤号#A" 或 "卡号#B"</summary>
        public string admin_recharge { get; set; }
        public string attime { get; set; }
    }

    public class heartbeat_records
    {
        public int id { get; set; }
    }

    /// <summary>心跳的回复: the ids of the records taken</summary>
    public class heartbeat_records_ret
    {
        public string api { get; set; }
        public string time { get; set; }
        public int interval { get; set; }
        public string noncestr { get; set; }
        public string setmname { get; set; }
        public string sign { get; set; }
        public string transaction_id { get; set; }
        public List<heartbeat_records> records { get; set; }
    }
}
