// Stand-in for the face-lock cloud (setting FaceLockUrl) that BLL.FaceLock.Locks calls:
// POST /oauth/token (Authorization = the Basic value it was started with) gives a Bearer token;
// under /api/locks/{sn}: PUT bind {deptId}; keys: POST register, PUT update, DELETE ?deleteType=1
// &userFlag= or ?deleteType=2&keyCode=; POST keys/lease, keys/state, unlock, attributes, password.
// It keeps the locks, keys, unlocks, attributes and passwords it is sent and answers from them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class FaceLockCloud : HttpStub
    {
        public class Key
        {
            public int KeyCode, UserFlag;
            public string KeyInfo, StartTime, EndTime;
            public bool Enabled = true;
        }

        public class Lock
        {
            public string DeptId;
            public readonly List<Key> Keys = new List<Key>();
            public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public readonly List<int> Unlocks = new List<int>();
            public readonly List<string> Passwords = new List<string>();
        }

        public readonly Dictionary<string, Lock> Locks = new Dictionary<string, Lock>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly string basic;
        private int lastKeyCode = 1000;
        private readonly Random random = new Random();

        public FaceLockCloud(int port, string basicToken) : base(port)
        {
            basic = basicToken;
        }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            contentType = "application/json";
            status = 200;
            JObject reply;
            lock (this)
            {
                string auth = Headers["Authorization"] ?? "";
                string[] parts = path.Trim('/').Split('/');
                if (method == "POST" && path == "/oauth/token")
                {
                    if (auth != basic) { status = 401; reply = new JObject { ["error"] = "invalid_client" }; }
                    else
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        reply = new JObject { ["access_token"] = token, ["expires_in"] = 7200 };
                    }
                }
                else if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
                {
                    status = 401;
                    reply = Result(false, 401, "token无效");
                }
                else if (parts.Length < 4 || parts[0] != "api" || parts[1] != "locks")
                {
                    status = 404;
                    reply = Result(false, 404, "接口不存在");
                }
                else
                {
                    reply = Call(method, Uri.UnescapeDataString(parts[2]), string.Join("/", parts.Skip(3)), query, body == "" ? new JObject() : JObject.Parse(body));
                }
            }
            response = Utf8(reply.ToString());
        }

        private JObject Call(string method, string sn, string op, NameValueCollection query, JObject b)
        {
            if (method == "PUT" && op == "bind")
            {
                if (!Locks.ContainsKey(sn)) Locks[sn] = new Lock();
                Locks[sn].DeptId = (string)b["deptId"];
                return Result(true, 0, "");
            }
            Lock l;
            if (!Locks.TryGetValue(sn, out l)) return Result(false, 404, "锁未绑定");
            Key key = l.Keys.FirstOrDefault(k => k.KeyCode == ((int?)b["keyCode"] ?? -1));
            switch (method + " " + op)
            {
                case "POST keys":
                    key = new Key { KeyCode = ++lastKeyCode, UserFlag = (int)b["userFlag"], KeyInfo = (string)b["keyInfo"] };
                    l.Keys.Add(key);
                    return Data(key.KeyCode);
                case "DELETE keys":
                    List<Key> gone = l.Keys.Where(k => query["deleteType"] == "1" ? k.UserFlag.ToString() == query["userFlag"] : k.KeyCode.ToString() == query["keyCode"]).ToList();
                    if (gone.Count == 0) return Result(false, 404, "钥匙不存在");
                    l.Keys.RemoveAll(gone.Contains);
                    return Data(gone[0].KeyCode);
                case "POST unlock":
                    key = l.Keys.FirstOrDefault(k => k.UserFlag == (int)b["userFlag"] && k.Enabled);
                    if (key == null) return Result(false, 403, "无开锁权限");
                    l.Unlocks.Add(key.UserFlag);
                    return Data(key.KeyCode);
                case "POST attributes":
                    l.Attributes[(string)b["name"]] = (string)b["value"];
                    return Result(true, 0, "");
                case "POST password":
                    string password = random.Next(100000, 1000000).ToString();
                    l.Passwords.Add(password);
                    JObject r = Result(true, 0, "");
                    r["data"] = new JObject { ["password"] = password, ["startTime"] = b["startTime"], ["endTime"] = b["endTime"] };
                    return r;
            }
            if (key == null) return Result(false, 404, "钥匙不存在");
            switch (method + " " + op)
            {
                case "PUT keys": key.KeyInfo = (string)b["keyInfo"]; break;
                case "POST keys/lease": key.StartTime = (string)b["startTime"]; key.EndTime = (string)b["endTime"]; break;
                case "POST keys/state": key.Enabled = (bool)b["enable"]; break;
                default: return Result(false, 404, "接口不存在");
            }
            return Data(key.KeyCode);
        }

        private static JObject Result(bool result, int code, string msg)
        {
            return new JObject { ["result"] = result, ["code"] = code, ["msg"] = msg };
        }

        private static JObject Data(int keyCode)
        {
            JObject r = Result(true, 0, "");
            r["data"] = new JObject { ["keyCode"] = keyCode };
            return r;
        }
    }
}
