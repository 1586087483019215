using System;

namespace Model.MegVii
{
    /// <summary>
    /// 旷视 websocket 消息: one text frame holding an HTTP message, "&lt;random&gt;&amp;&lt;line&gt;" then headers and body.
    /// </summary>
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

    /// <summary>设备与正在执行的指令</summary>
    public class SnComid
    {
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
}
