/*
 * Handles each frame a device sends over a websocket, identifying the device by the sn query
 * value. Non-ping frames are logged and handed to DevRequest.DevHeart, and any reply text it
 * produces is sent back on the same connection. Ping frames reach this handler because WSService
 * turns on ping emission, and while the session is open they are answered with an empty binary
 * frame. Helper methods build HTTP-style reply and request texts, and a cache holds one session id
 * per serial number.
 */
using System;
using System.Linq;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Model.MegVii;
using Newtonsoft.Json;
using DBUtility;
using LTP.Common;

namespace BLL.Ralsatia
{
    /// <summary>
    /// One instance serves one connection; Context, ID, State and Sessions come from the
    /// WebSocketBehavior base class.
    /// </summary>
    public class Echo : WebSocketBehavior
    {       

     

        // 处理收到的消息
        protected override void OnMessage(MessageEventArgs e)
        {
            string evetType = "";
            string recType = "";
            string source = "";
            string retStr = "";
            // The serial comes from the connection's query string, so every frame on a session
            // shares it; slashes are trimmed from both ends, e.g. sn=ABC/ gives ABC.
            string deviceSN = (Context.QueryString["sn"] ?? "").Trim('/');
            if (e.IsPing)
            {
                evetType = "ping";
            }
            
            string msg = e.Data;
            // Frames without a serial, and the literal "test" sent by WSService.ClientListening,
            // end here with no reply and no log entry.
            if (string.IsNullOrWhiteSpace(deviceSN) || msg == "test")
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(msg))
                LogManage.WriteLog11("RALSATIA-收到设备", msg);
            // Every non-ping frame ends in this block, so the code below runs only for pings;
            // DevHeart fills retStr through the ref argument, and an empty result means nothing is
            // sent.
            if (evetType != "ping")
            {
                DevRequest.DevHeart(msg, ref retStr);
                if (retStr != "") Send(retStr);
                return;
            }
            Model.MegVii.Mwebsocket info = new Model.MegVii.Mwebsocket();
            if (!string.IsNullOrWhiteSpace(msg))
            {
                if (evetType != "ping")
                {
                   
                        //解析收到的请求内容
                        string[] lines = msg.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        string line = "";
                        string randomText = "";
                        for (int i = 0; i < lines.Length; i++)
                        {
                            //解析请求内容
                            line = lines[i];
                            if (i == 0)
                            {
                                evetType = "random";
                                randomText = line.Substring(0, line.IndexOf("&"));
                                info.random = int.Parse(randomText);
                                info.PostMethod = line;
                            }
                            else if (line.IndexOf("Content-Type") == 0)
                            {
                                info.ContentType = line;
                            }
                            else if (line.IndexOf("Connection") == 0)
                            {
                                info.Connection = line;
                            }
                            else if (line.IndexOf("User-Agent") == 0)
                            {
                                info.UserAgent = line;
                            }
                            else if (line.IndexOf("Content-Length") == 0)
                            {
                                info.ContentLength = line;
                            }
                            else if (line.IndexOf("{") == 0 && line.IndexOf("}") > 0)
                            {
                                info.Body = line;

                                //请求返回
                                if (line.IndexOf("password") > 0)
                                {
                                    evetType = "login";
                                }
                                else if (line.IndexOf("errors") > 0)
                                {
                                    evetType = "result";
                                }
                                else if (info.random > 0)
                                {
                                    string key = string.Format("{0}-{1}", deviceSN, info.random);

                                    if (MegViiLock.dicSnComidType.ContainsKey(key))
                                    {
                                        evetType = "result";
                                    }
                                }
                            }
                            else if (info.random > 0)
                            {
                                string key = string.Format("{0}-{1}", deviceSN, info.random);
                                if (MegViiLock.dicSnComidType.ContainsKey(key))
                                {
                                    evetType = "result";
                                }
                                
                            }
                        }
                    

                }
            }



            /*响应*/
            if (this.State != WebSocketSharp.WebSocketState.Open || this.Sessions.IDs.Count() == 0)
            {
                return;
            }
            var sessionId = this.ID;
            /*构造响应*/
            string typeName = "";
            // Any exception raised while replying is caught and discarded without logging.
            try
            {
                switch (evetType)
                {
                    case "random":
                        break;
                    case "login":
                        Send(retStr);
                        break;
                    // A ping gets a zero-length binary frame addressed to this session's ID; the
                    // debug log shows only the serial because retStr is empty.
                    case "ping":
                        retStr = "";
                        byte[] retStrBytes = Encoding.UTF8.GetBytes(retStr);
                        this.Sessions.SendTo(retStrBytes, sessionId);
                        if (DBUtility.Util.WriteDebugLog)
                        {
                            LogManage.WriteLog11("旷视-ping", "设备-" + deviceSN + " webApi请求 :" + retStr);
                        }
                        break;
                    default:
                        retStr = "";
                        break;
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {



            }
        }



        /// <summary>
        /// Worked example: random 1234567 and retJson "{}" give "1234567&amp;HTTP/1.1 200
        /// OK\r\nDate:&lt;now&gt;\r\nContent-Length:2\r\nContent-Type:application/json;charset=UTF-8\r\n\r\n{}";
        /// the same text is stored in retStr and also returned.
        /// </summary>
        private string GetRetStr(string retJson, Mwebsocket info, ref string retStr)
        {
            retStr = "";
            // Reply text is "<random>&HTTP/1.1 200 OK" plus headers, mirroring the request's
            // random prefix so the device can pair it. Content-Length counts the UTF-8 bytes of
            // retJson.
            retStr = info.random + "&" + "HTTP/1.1 200 OK\r\nDate:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nContent-Length:" + Encoding.UTF8.GetByteCount(retJson)
                + "\r\nContent-Type:application/json;charset=UTF-8\r\n\r\n" + retJson;
            return retStr;
        }

        /// <summary>
        /// Builds a request text by putting retUrl directly before "Host:localhost", so retUrl must
        /// end with its own CRLF; Content-Length is the UTF-8 byte count, so a body holding é
        /// counts that character as two bytes.
        /// </summary>
        private string GetRetStr(string retUrl, string retJson)
        {
            var msg = "";
            if (retJson != "")
            {
                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(retJson);
                msg = retUrl + "Host:localhost\r\nContent-Length:" + bodyBytes.Length
                    + "\r\nContent-Type:application/json\r\n\r\n" + retJson;

            }
            else
            {
                // Only an empty body reaches this branch, where Length is 0, so the header reads
                // Content-Length:0.
                msg = retUrl + "Host:localhost\r\nContent-Length:" + retJson.Length
               + "\r\nContent-Type:application/json\r\n\r\n" + retJson;

            }

            return msg;
        }

        /// <summary>
        /// Returns the session id cached for sn, or stores val as that id when none is cached. A
        /// cached value wins over any val passed later until it expires, and a blank val with
        /// nothing cached returns an empty string without touching the cache.
        /// </summary>
        public string GetCacheSession_id(string sn, string val)
        {
            var key = string.Format("MegViiGetCacheSession_id_{0}", sn);
            var obj = DataCache.GetCache(key);
            string newVal = "";
            if (obj != null)
            {
                newVal = (string)obj;
            }
            else
            {
                try
                {
                   
                        if (obj == null && !string.IsNullOrWhiteSpace(val))
                        {
                            newVal = val;
                            DataCache.SetCache(key, val, DateTime.Now.AddMinutes(5), TimeSpan.Zero);   // 5分钟不违约
                        }
                   

                }
              
            catch (Exception ex)
            {
            }
            finally
            {
            }
            }
            return newVal;
        }
    }
}
