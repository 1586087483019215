/*
 * Message and payload types for a face device that talks over a websocket. Mwebsocket splits one
 * frame into its HTTP-style first line, headers and body, and Login, persons_listRoot, the
 * persons_result errors and the SubscribePush_Down paging types are the shapes of those bodies.
 * SnComid records which command was last sent to a device serial number and when. DownJLTask keeps
 * a query template with the offset of the next page, so that records can be fetched one page at a
 * time.
 */
using System;
using System.Collections.Generic;

namespace Model.MegVii
{
    /// <summary>旷视设备消息: one websocket frame carrying an HTTP message, "random&amp;first line", headers, body.</summary>
    public class Mwebsocket
    {
        public int random { get; set; }
        public string PostMethod { get; set; }
        public string ContentType { get; set; }
        public string Connection { get; set; }
        public string UserAgent { get; set; }
        public string ContentLength { get; set; }
        public string Body { get; set; }
    }

    /// <summary>设备登录 (random and login bodies)</summary>
    public class Login
    {
        public string serial_no { get; set; }
    }

    /// <summary>设备最近一次下发指令</summary>
    public class SnComid
    {
        /// <summary>
        /// The constructor stamps dealTime with the local clock, so the time says when the object
        /// was built, not when the device answered.
        /// </summary>
        public SnComid(string sn, int comid)
        {
            this.sn = sn;
            this.comid = comid;
            dealTime = DateTime.Now;
        }

        public string sn { get; set; }
        public int comid { get; set; }
        public DateTime dealTime { get; set; }
    }

    /// <summary>设备人员列表</summary>
    public class persons_listRoot
    {
        public List<person_id> person_id_list { get; set; }
    }

    /// <summary>设备人员编号 (a JSON string)</summary>
    public class person_id
    {
        public string id { get; set; }

        /// <summary>
        /// The implicit conversion lets a plain string stand wherever a person_id is expected, so
        /// person_id p = "17" gives p.id == "17", and ToString hands back the same text.
        /// </summary>
        public static implicit operator person_id(string id)
        {
            return new person_id { id = id };
        }

        public override string ToString()
        {
            return id;
        }
    }

    /// <summary>指令类型 (MachineOperComm.CommandNum)</summary>
    public enum EnuCommandNum
    {
        _102 = 102,
        _105 = 105,
        _106 = 106,
        _119 = 119,
        _133 = 133
    }

    public enum LogType
    {
        INFO
    }
}

namespace Model.MegVii.persons_result
{
    /// <summary>设备返回的错误</summary>
    public class Root
    {
        public List<ErrorsItem> errors { get; set; }
    }

    public class ErrorsItem
    {
        public int error_code { get; set; }
        public string detail { get; set; }
    }
}

namespace Model.MegVii.SubscribePush_Down
{
    /// <summary>通行记录查询结果</summary>
    public class Root
    {
        public List<DataItem> data { get; set; }
        public Paging paging { get; set; }
    }

    public class Paging
    {
        public int offset { get; set; }
        public int total { get; set; }
    }

    public class DataItem
    {
        public string timestamp { get; set; }
        public string person_name { get; set; }
        public string person_code { get; set; }
    }

    /// <summary>记录下载任务: the query body with "@offset@" for the page start</summary>
    public class DownJLTask
    {
        public int offset { get; set; }
        public string JsonFormat { get; set; }
    }
}
