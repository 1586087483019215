// Stand-in for the Uni-Ubi WO cloud API (setting WOUrl, paths /v1/{appId}/...) that the WO rounds
// (BLL.WO.WOBLL) call: auth with the MD5 sign, devices, persons, faces, device authorisations,
// commands, online state, webhook and door opening. It keeps what it is sent and answers from it:
// {result, code, msg, data}, result 1 when done.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class WOCloud : HttpStub
    {
        public readonly string AppId, AppKey, AppSecret;
        /// <summary>deviceKey → {deviceKey, name, tag, recType, state (1 enabled, 2 disabled), deleted}</summary>
        public readonly Dictionary<string, JObject> Devices = new Dictionary<string, JObject>();
        /// <summary>guid → {guid, cardNo, name, phone, tag, idCardNo, faces: [{guid, personGuid, faceUrl, base64}]}</summary>
        public readonly Dictionary<string, JObject> Persons = new Dictionary<string, JObject>();
        /// <summary>deviceKey → the persons authorised on it</summary>
        public readonly Dictionary<string, List<string>> Authorised = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, string> Webhooks = new Dictionary<string, string>();
        /// <summary>Every call as "METHOD /path" (after /v1/{appId}), in order.</summary>
        public readonly List<string> Calls = new List<string>();
        private readonly List<string> tokens = new List<string>();

        public WOCloud(int port, string appId, string appKey, string appSecret) : base(port)
        {
            AppId = appId; AppKey = appKey; AppSecret = appSecret;
        }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            status = 200;
            contentType = "application/json";
            lock (this)
            {
                response = Utf8(Reply(method, path, query, body == "" ? new JObject() : JObject.Parse(body)).ToString());
            }
        }

        private JObject Reply(string method, string path, NameValueCollection q, JObject b)
        {
            string prefix = "/v1/" + AppId + "/";
            if (!path.StartsWith(prefix)) return Fail("WO_EXP-404", "appId not exist");
            string[] p = path.Substring(prefix.Length).Split('/');
            Calls.Add(method + " /" + string.Join("/", p));
            if (p[0] == "auth")
            {
                string sign = Md5(Headers["appKey"] + Headers["timestamp"] + AppSecret);
                if (Headers["appKey"] != AppKey || Headers["sign"] != sign) return Fail("WO_EXP-201", "sign illegal");
                tokens.Add(Guid.NewGuid().ToString("N"));
                return Ok(tokens.Last());
            }
            if (!tokens.Contains(Headers["token"])) return Fail("WO_EXP-202", "token illegal");
            string key = p.Length > 1 ? p[1] : "";
            JObject dev = p[0] == "device" && Devices.ContainsKey(key) && !(bool)Devices[key]["deleted"] ? Devices[key] : null;
            JObject person = p[0] == "person" && Persons.ContainsKey(key) ? Persons[key] : null;
            switch (method + " " + p[0] + "/" + p.Length)
            {
                case "POST device/4":   // device/{sn}/recType/{t}
                    if (dev != null) return Fail("WO_EXP-103", "device already exists");
                    return Ok(Devices[key] = new JObject { ["deviceKey"] = key, ["name"] = b["name"], ["tag"] = b["tag"], ["recType"] = int.Parse(p[3]), ["state"] = 2, ["deleted"] = false });
                case "PUT device/2":
                    if (dev == null) return Fail("WO_EXP-100", "device not exist");
                    dev["name"] = b["name"]; dev["tag"] = b["tag"]; dev["recType"] = b["recType"];
                    return Ok(dev);
                case "DELETE device/2":
                    if (dev == null) return Fail("WO_EXP-100", "device not exist");
                    dev["deleted"] = true;
                    return Ok(null);
                case "GET device/2":    // device/onlineState?deviceKeys=
                    return Ok(new JArray(q["deviceKeys"].Split(',').Select(k => new JObject { ["deviceKey"] = k,
                        ["online"] = Devices.ContainsKey(k) && !(bool)Devices[k]["deleted"] && (int)Devices[k]["state"] == 1 })));
                case "PUT device/3":    // enable, disable, restart
                    if (p[2] == "disable" && Devices.ContainsKey(key)) dev = Devices[key];
                    if (dev == null) return Fail("WO_EXP-100", "device not exist");
                    if (p[2] == "enable" && (int)dev["state"] == 1) return Fail("WO_EXP-105", "device already enabled");
                    if (p[2] != "restart") dev["state"] = p[2] == "enable" ? 1 : 2;
                    return Ok(dev);
                case "POST device/3":   // interactive: door opening
                    return dev == null ? Fail("WO_EXP-100", "device not exist") : Ok(null);
                case "PUT device/6":    // device/{sn}/person/{guid}/type/{t}
                case "DELETE device/6":
                case "DELETE device/5": // device/{sn}/person/type/{t}: everybody
                    if (dev == null) return Fail("WO_EXP-100", "device not exist");
                    if (!Authorised.ContainsKey(key)) Authorised[key] = new List<string>();
                    if (p.Length == 5) Authorised[key].Clear();
                    else if (!Persons.ContainsKey(p[3])) return Fail("WO_EXP-400", "person not exist");
                    else if (method == "PUT" && !Authorised[key].Contains(p[3])) Authorised[key].Add(p[3]);
                    else if (method == "DELETE") Authorised[key].Remove(p[3]);
                    return Ok(null);
                case "POST person/1":
                    b["guid"] = Guid.NewGuid().ToString("N");
                    b["faces"] = new JArray();
                    return Ok(Persons[(string)b["guid"]] = b);
                case "PUT person/2":
                    if (person == null) return Fail("WO_EXP-400", "person not exist");
                    foreach (var f in b) person[f.Key] = f.Value;
                    return Ok(person);
                case "GET person/2":
                    if (key == "authorization") return Authorisations(q);
                    return person == null ? Fail("WO_EXP-400", "person not exist") : Ok(person);
                case "DELETE person/1": // person?personGuids=
                    string[] gone = q["personGuids"].Split(',').Where(g => Persons.Remove(g)).ToArray();
                    foreach (var a in Authorised.Values) a.RemoveAll(g => gone.Contains(g));
                    return gone.Length == 0 ? Fail("WO_EXP-400", "person not exist") : Ok(null);
                case "POST face/1":
                    JObject owner = Persons.ContainsKey((string)b["personGuid"] ?? "") ? Persons[(string)b["personGuid"]] : null;
                    if (owner == null) return Fail("WO_EXP-400", "person not exist");
                    if (!IsBase64((string)b["base64"])) return Fail("PP_EXP-3001", "face image illegal");
                    JArray faces = (JArray)owner["faces"];
                    if (faces.Count >= 3) return Fail("PP_EXP-3029", "more than 3 face for a admit");
                    string faceGuid = Guid.NewGuid().ToString("N");
                    JObject newFace = new JObject { ["guid"] = faceGuid, ["personGuid"] = owner["guid"], ["faceUrl"] = "http://127.0.0.1:" + Port + "/face/" + faceGuid + ".jpg", ["base64"] = b["base64"] };
                    faces.Add(newFace);
                    return Ok(newFace);
                case "DELETE face/2":
                    JToken face = Persons.Values.SelectMany(o => o["faces"]).FirstOrDefault(f => (string)f["guid"] == key);
                    if (face == null) return Fail("WO_EXP-400", "face not exist");
                    face.Remove();
                    return Ok(null);
                case "POST recognition/2":  // recognition/retry
                    return Devices.ContainsKey((string)b["deviceKey"] ?? "") ? Ok(null) : Fail("WO_EXP-100", "device not exist");
                case "PUT webhook/2":
                    Webhooks[key] = (string)b["url"];
                    return Ok(null);
            }
            return Fail("WO_EXP-404", "no such api");
        }

        /// <summary>The persons authorised on a device, one page (index from 1) with their faces.</summary>
        private JObject Authorisations(NameValueCollection q)
        {
            List<string> all = Authorised.ContainsKey(q["deviceKey"]) ? Authorised[q["deviceKey"]] : new List<string>();
            int index = int.Parse(q["index"]), length = int.Parse(q["length"]);
            JArray content = new JArray(all.Skip((index - 1) * length).Take(length).Select(g => new JObject
            {
                ["personGuid"] = g, ["personName"] = Persons[g]["name"], ["deviceKey"] = q["deviceKey"],
                ["faceOutputs"] = new JArray(Persons[g]["faces"].Select(f => new JObject { ["personGuid"] = g, ["faceGuid"] = f["guid"], ["faceUrl"] = f["faceUrl"], ["state"] = 3 }))
            }));
            return Ok(new JObject { ["total"] = all.Count, ["index"] = index, ["length"] = length, ["size"] = content.Count, ["content"] = content });
        }

        private static JObject Ok(JToken data)
        {
            return new JObject { ["result"] = 1, ["code"] = "WO_SUS1000", ["msg"] = "success", ["data"] = data };
        }

        private static JObject Fail(string code, string msg)
        {
            return new JObject { ["result"] = 0, ["code"] = code, ["msg"] = msg, ["data"] = null };
        }

        private static bool IsBase64(string s)
        {
            try { return !string.IsNullOrEmpty(s) && Convert.FromBase64String(s).Length > 0; }
            catch (FormatException) { return false; }
        }

        private static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
            }
        }
    }
}
