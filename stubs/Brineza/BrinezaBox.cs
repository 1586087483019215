// Stand-in for the HTTP API of a BRINEZA (爱博) AI box: login (admin and the MD5 of the box
// password, a token for later calls in the Authorization header), face libraries and their
// persons. It keeps the libraries and persons it is sent and answers from them.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class BrinezaBox : HttpStub
    {
        public class Lib
        {
            public string Name;
            /// <summary>the persons as sent, each with the "id" the box gave it</summary>
            public readonly ConcurrentDictionary<int, JObject> Persons = new ConcurrentDictionary<int, JObject>();
        }

        public readonly ConcurrentDictionary<int, Lib> Libs = new ConcurrentDictionary<int, Lib>();
        public readonly ConcurrentDictionary<string, DateTime> Tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly string pwdMd5;
        private int nextId;

        public BrinezaBox(int port, string password = "YOUR_DEVICE_PASSWORD") : base(port)
        {
            using (MD5 md5 = MD5.Create())
                pwdMd5 = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
        }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            status = 200;
            contentType = "application/json";
            response = Utf8(Reply(method, path, body == "" ? new JObject() : JObject.Parse(body)).ToString());
        }

        private static JObject Code(int code, string msg, JToken data = null)
        {
            return new JObject { ["code"] = code, ["msg"] = msg, ["data"] = data };
        }

        private JObject Reply(string method, string path, JObject req)
        {
            if (method == "POST" && path == "/api/v1/user/login")
            {
                if ((string)req["name"] != "admin" || (string)req["pwd"] != pwdMd5) return Code(401, "用户名或密码错误");
                string token = Guid.NewGuid().ToString("N");
                Tokens[token] = DateTime.Now.AddHours(1);
                return Code(200, "success", new JObject { ["token"] = token, ["role"] = 1, ["expires"] = 3600 });
            }
            string auth = Headers["Authorization"] ?? "";
            if (!Tokens.TryGetValue(auth, out DateTime until) || until < DateTime.Now) return Code(401, "token无效");
            if (path == "/api/v1/facelib" && method == "GET")
                return Code(200, "success", new JArray(Libs.OrderBy(l => l.Key).Select(l => new JObject { ["lib_id"] = l.Key, ["name"] = l.Value.Name })));
            if (path == "/api/v1/facelib" && method == "POST")
            {
                int id = System.Threading.Interlocked.Increment(ref nextId);
                Libs[id] = new Lib { Name = (string)req["name"] };
                return Code(200, "success", new JObject { ["lib_id"] = id, ["name"] = (string)req["name"] });
            }
            if (path == "/api/v1/person" && method == "DELETE")
            {
                if (!Libs.TryGetValue((int)req["lib_id"], out Lib from)) return Code(404, "人脸库不存在");
                foreach (int pid in req["ids"].Values<int>()) from.Persons.TryRemove(pid, out _);
                return Code(200, "success");
            }
            Match m = Regex.Match(path, @"^/api/v1/facelib/(\d+)/person(/query)?$");
            if (!m.Success) return Code(404, "接口不存在");
            if (!Libs.TryGetValue(int.Parse(m.Groups[1].Value), out Lib lib)) return Code(404, "人脸库不存在");
            if (m.Groups[2].Success)
            {
                string name = (string)req["name"] ?? "";
                JObject[] found = lib.Persons.Values.Where(p => name == "" || (string)p["name"] == name).ToArray();
                return Code(200, "success", new JObject { ["total"] = found.Length, ["list"] = new JArray(found) });
            }
            if (method == "POST") req["id"] = System.Threading.Interlocked.Increment(ref nextId);
            else if (method != "PUT" || !lib.Persons.ContainsKey((int?)req["id"] ?? 0)) return Code(404, "人员不存在");
            lib.Persons[(int)req["id"]] = req;
            return Code(200, "success", new JObject { ["id"] = req["id"] });
        }
    }
}
