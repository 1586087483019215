// Stand-in for the health-code services the program asks (one listener, one path each):
//   /ZT/FJM/HealthFJM.ashx, /ZT/FJM/HealthQRCodeFJM.ashx  ZT service (HealthZTUrl, E7ZTFJM): JSON,
//       ID fields base64 twice, reply {code, healthcode, error, jsondata}
//   /FJM/HealthFJM, /FJM/HealthQRCodeFJM   Fujian code service (HealthFJMUrl, E7SM4FJM): SM4 both ways
//   /JDD                                   JDD code and nucleic-test service (HealthJDDUrl, E7SM4JDD): SM4
//   /Api/JKMToken.ashx, /v1/jkm            JKM token service (E7HRJKMUrl) and look-up (JKMRootUrl, JKM.cs)
// A person's colour comes from the ID number sent (or found in the QR text after its last ':'):
// numbers put into Red or Yellow answer red or yellow, any other number green, none an error.
// (No System.Web here: in a test process it would swap the configuration to a missing web.config.)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace Peers
{
    public class HealthCodes : HttpStub
    {
        public readonly ConcurrentDictionary<string, bool> Red = new ConcurrentDictionary<string, bool>(), Yellow = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private readonly string fjmKey, jddKey;

        public HealthCodes(int port, string fjmKey, string jddKey) : base(port)
        {
            this.fjmKey = fjmKey;
            this.jddKey = jddKey;
        }

        /// <summary>"green", "yellow", "red", or null for no number.</summary>
        private string Colour(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Red.ContainsKey(id) ? "red" : Yellow.ContainsKey(id) ? "yellow" : "green";
        }

        private static string IdOfQr(string qr)
        {
            return qr == null ? null : qr.Substring(qr.LastIndexOf(':') + 1);
        }

        /// <summary>JKM_FJM_Ret.Response: Data.CheckFlag TX green, HX yellow, RX red; Error without a number.</summary>
        private static JObject FjmResponse(string colour)
        {
            if (colour == null) return new JObject { ["Error"] = new JObject { ["Code"] = 1, ["Msg"] = "身份证号码为空" } };
            return new JObject { ["Data"] = new JObject { ["CheckFlag"] = colour == "green" ? "TX" : colour == "yellow" ? "HX" : "RX" } };
        }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            status = 200;
            contentType = "application/json";
            string reply;
            switch (path)
            {
                case "/ZT/FJM/HealthFJM.ashx":
                case "/ZT/FJM/HealthQRCodeFJM.ashx":
                    JObject zt = JObject.Parse(body);
                    string ztId = path.EndsWith("QRCodeFJM.ashx") ? IdOfQr((string)zt["qrCodeContent"]) : Unbase64(Unbase64((string)zt["userIdCard"]));
                    string colour = Colour(ztId);
                    reply = new JObject { ["code"] = 0, ["healthcode"] = colour == "green" ? 1 : 0, ["error"] = "", ["jsondata"] = FjmResponse(colour).ToString(Formatting.None) }.ToString();
                    break;
                case "/FJM/HealthFJM":
                case "/FJM/HealthQRCodeFJM":
                    JObject fjm = JObject.Parse(Sm4(false, fjmKey, body));
                    reply = Sm4(true, fjmKey, FjmResponse(Colour(path.EndsWith("QRCodeFJM") ? IdOfQr((string)fjm["qrCodeContent"]) : (string)fjm["userIdCard"])).ToString());
                    contentType = "text/plain";
                    break;
                case "/JDD":
                    JObject jdd = JObject.Parse(Sm4(false, jddKey, body));
                    string c = Colour((string)jdd["idNumber"]);
                    JObject ret = c == null ? new JObject { ["code"] = 1, ["healthCode"] = 101 }
                        : new JObject { ["code"] = 99, ["healthCode"] = c == "green" ? 1 : c == "yellow" ? 100 : 3, ["name"] = jdd["name"],
                            ["hsjcjg"] = c == "red" ? "2" : "1", ["hsjcjgmc"] = c == "red" ? "阳性" : "阴性", ["hsjcsj"] = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss") };
                    reply = Sm4(true, jddKey, ret.ToString());
                    contentType = "text/plain";
                    break;
                case "/Api/JKMToken.ashx":
                    reply = Token(JObject.Parse(body));
                    break;
                case "/v1/jkm":
                    Dictionary<string, string> form = new Dictionary<string, string>();
                    foreach (string[] kv in body.Split('&').Select(f => f.Split('=')))
                        form[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                    string id = form.ContainsKey("idcard") ? form["idcard"] : IdOfQr(form.ContainsKey("qrstr") ? form["qrstr"] : null), col = Colour(id);
                    reply = !tokens.ContainsKey(Headers["Authorization"] ?? "") ? new JObject { ["status"] = 401, ["success"] = false, ["idcard"] = "", ["Msg"] = "令牌无效" }.ToString()
                        : new JObject { ["status"] = col == null ? 400 : 200, ["success"] = col != null, ["idcard"] = id ?? "",
                            ["Msg"] = col == null ? "无身份证号" : col == "green" ? "绿码" : col == "yellow" ? "黄码" : "红码" }.ToString();
                    break;
                default:
                    status = 404;
                    reply = "{}";
                    break;
            }
            response = Utf8(reply);
        }

        /// <summary>A token when daltefenToken is MD5("AppID=YOUR_APP_ID&amp;timestamp=yyyy-MM-dd HH:mm") of this or the last minute.</summary>
        private string Token(JObject o)
        {
            bool ok = (string)o["method"] == "GenJKMToken";
            ok &= (string)o["daltefenToken"] == Sign(DateTime.Now) || (string)o["daltefenToken"] == Sign(DateTime.Now.AddMinutes(-1));
            string token = ok ? Guid.NewGuid().ToString("N") : "";
            if (ok) tokens[token] = true;
            return new JObject { ["status"] = ok ? 200 : 401, ["token"] = token, ["Msg"] = ok ? "" : "签名错误" }.ToString();
        }

        private static string Sign(DateTime t)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes("AppID=YOUR_APP_ID&timestamp=" + t.ToString("yyyy-MM-dd HH:mm")));
                return BitConverter.ToString(h).Replace("-", "").ToLower();
            }
        }

        private static string Unbase64(string s)
        {
            return s == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        private static string Sm4(bool encrypt, string hexKey, string text)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("SM4/ECB/PKCS7Padding");
            cipher.Init(encrypt, new KeyParameter(Hex.Decode(hexKey)));
            return encrypt ? Convert.ToBase64String(cipher.DoFinal(Encoding.UTF8.GetBytes(text)))
                : Encoding.UTF8.GetString(cipher.DoFinal(Convert.FromBase64String(text)));
        }
    }
}
