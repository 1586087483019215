using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>
        /// 发送HTTP请求: sends body (when not empty) with the method; authorization is sent as the
        /// Authorization header as given, contentType defaults to JSON. Returns the answer's text,
        /// also for an error status that has one.
        /// </summary>
        public static string HttpRequest(string url, string body, string method, string authorization, string contentType = "", Dictionary<string, string> headers = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Proxy = null;
            req.Timeout = 30000;
            req.ContentType = contentType == "" ? "application/json;charset=UTF-8" : contentType;
            if (!string.IsNullOrEmpty(authorization)) req.Headers["Authorization"] = authorization;
            if (headers != null) foreach (KeyValuePair<string, string> h in headers) req.Headers[h.Key] = h.Value;
            if (!string.IsNullOrEmpty(body))
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            return Answer(req, Encoding.UTF8);
        }

        /// <summary>GET with the token as the Authorization header; the answer decoded with the named encoding.</summary>
        public static string DoGet(string url, string token, string encoding)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = null;
            req.Timeout = 30000;
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = token;
            return Answer(req, Encoding.GetEncoding(encoding));
        }

        private static string Answer(HttpWebRequest req, Encoding encoding)
        {
            try
            {
                using (WebResponse res = req.GetResponse())
                using (StreamReader sr = new StreamReader(res.GetResponseStream(), encoding)) return sr.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), encoding)) return sr.ReadToEnd();
            }
        }
    }
}
