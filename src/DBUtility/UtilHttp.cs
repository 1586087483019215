using System.IO;
using System.Net;
using System.Text;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>
        /// Sends body (JSON unless contentType says otherwise) with method and the Authorization
        /// value (none when empty); the reply text. A status other than 2xx throws WebException.
        /// </summary>
        public static string HttpRequest(string url, string body, string method, string authorization, string contentType = "", Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.UTF8;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 30000;
            if (!string.IsNullOrEmpty(authorization)) req.Headers[HttpRequestHeader.Authorization] = authorization;
            if (method != "GET")
            {
                byte[] data = encoding.GetBytes(body ?? "");
                req.ContentType = string.IsNullOrEmpty(contentType) ? "application/json;charset=" + encoding.WebName : contentType;
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>GET with the Authorization value, the reply read in the named encoding.</summary>
        public static string DoGet(string url, string token, string encoding)
        {
            return HttpRequest(url, null, "GET", token, "", Encoding.GetEncoding(encoding));
        }
    }
}
