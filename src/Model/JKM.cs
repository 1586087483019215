/*
 * Data shapes for a health-code web service: PostInfo is the request, carrying a token and a
 * method name, and the three Ret classes are the replies, each with a numeric status and a message
 * text.
 */
namespace Model.JKM
{
    /// <summary>健康码服务的请求</summary>
    public class PostInfo
    {
        public string daltefenToken { get; set; }
        public string method { get; set; }
    }

    /// <summary>令牌应答 (status 200 = ok)</summary>
    public class RetToken
    {
        public int status { get; set; }
        public string token { get; set; }
        public string Msg { get; set; }
    }

    /// <summary>身份证查询应答</summary>
    public class RetIDCard
    {
        public int status { get; set; }
        /// <summary>
        /// RetIDCard and RetJKM declare the same four members, so one reply body can be read into
        /// either type.
        /// </summary>
        public bool success { get; set; }
        public string idcard { get; set; }
        public string Msg { get; set; }
    }

    /// <summary>健康码查询应答</summary>
    public class RetJKM
    {
        public int status { get; set; }
        public bool success { get; set; }
        public string idcard { get; set; }
        public string Msg { get; set; }
    }
}
