// Stand-in for the HR web (Util.BSUrl) that the program pushes employee photos to
// (/Api/EmpImageAdd.ashx). It keeps each photo it receives and answers from what it was sent.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class HrWeb : HttpStub
    {
        public class Photo
        {
            public string EmpId, Base64, ApiKey, ECode;
        }

        public readonly ConcurrentQueue<Photo> Photos = new ConcurrentQueue<Photo>();

        public HrWeb(int port) : base(port) { }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            contentType = "application/json";
            if (method != "POST" || path != "/Api/EmpImageAdd.ashx")
            {
                status = 404;
                response = Utf8("{\"code\":404}");
                return;
            }
            JObject o = JObject.Parse(body);
            Photo p = new Photo { EmpId = (string)o["empid"], Base64 = (string)o["facebase64"], ApiKey = query["apikey"], ECode = query["ecode"] };
            Photos.Enqueue(p);
            status = 200;
            response = Utf8(new JObject { ["code"] = 0, ["msg"] = "添加成功", ["empid"] = p.EmpId }.ToString());
        }
    }
}
