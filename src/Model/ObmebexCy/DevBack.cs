/*
 * Wire shapes for a canteen pay terminal's online calls and the server's replies.
 * DevCallBack_Infoquery is the incoming request, with signing fields (time, noncestr, sign), a
 * transaction_id and the Params that name the payer and the amount. DevCallBack_Infoquery_xf
 * answers a balance query and DevCallBack_Infoquery_xfkk answers the other calls. Both replies
 * carry a result code and message, a text for speech (tts), and lists of result rows and display
 * lines.
 */
using System.Collections.Generic;

namespace Model.ObmebexCy.DevBack
{
    /// <summary>食堂消费机的实时请求 (infoquery, posonline, rechargeonline, getmoneyonline, recordquery, sumonline)</summary>
    public class DevCallBack_Infoquery
    {
        public string time { get; set; }
        public string noncestr { get; set; }
        public string sign { get; set; }
        public string transaction_id { get; set; }
        public string version { get; set; }
        /// <summary>0 现金和补助, 1 现金 (YE), 2 补助 (BZYE)</summary>
        public int wallet_consume_mode { get; set; }
        public Params @params { get; set; }
    }

    public class Params
    {
        /// <summary>人员ID (EmpID)</summary>
        public string pay_code { get; set; }
        /// <summary>金额 (分)</summary>
        public string amount { get; set; }
        public string trade_id { get; set; }
        /// <summary>3 固定金额</summary>
        public int consume_mode { get; set; }
        public int like_id { get; set; }
        public int pay_mode { get; set; }
        public string sign_time { get; set; }
    }

    /// <summary>余额查询的回复</summary>
    public class DevCallBack_Infoquery_xf
    {
        public string api { get; set; }
        public string time { get; set; }
        public int interval { get; set; }
        public string noncestr { get; set; }
        public string sign { get; set; }
        public string transaction_id { get; set; }
        public int query_code { get; set; }
        public string result_code { get; set; }
        public string result_msg { get; set; }
        public string tts { get; set; }
        public List<Result_xf> result { get; set; }
        public List<Msg_xf> msg { get; set; }
        public List<Result_xf_dc> detail { get; set; }
    }

    public class Result_xf
    {
        public string account_id { get; set; }
        /// <summary>余额 (分)</summary>
        public int balance { get; set; }
    }

    public class Msg_xf
    {
        public string line { get; set; }
    }

    /// <summary>
    /// Result_xf_dc has no members, so each detail entry serializes as an empty object.
    /// </summary>
    public class Result_xf_dc
    {
    }

    /// <summary>消费、充值、取款、查询、汇总的回复</summary>
    public class DevCallBack_Infoquery_xfkk
    {
        public string api { get; set; }
        public string time { get; set; }
        /// <summary>
        /// interval is a string here but an int in DevCallBack_Infoquery_xf, so the two reply types
        /// are not interchangeable for this member.
        /// </summary>
        public string interval { get; set; }
        public string noncestr { get; set; }
        public string sign { get; set; }
        public string transaction_id { get; set; }
        public string result_code { get; set; }
        public string result_msg { get; set; }
        public string tts { get; set; }
        public List<Result_xfkk> result { get; set; }
        public List<Msg_xfkk> msg { get; set; }
    }

    public class Result_xfkk
    {
        public string account_id { get; set; }
        public string emp_id { get; set; }
        public string emp_fname { get; set; }
        /// <summary>金额 (分)</summary>
        public int consume_money { get; set; }
        public string trade_id { get; set; }
        public string sign { get; set; }
    }

    public class Msg_xfkk
    {
        public string line { get; set; }
    }
}
