/*
 * Hosts the device websocket endpoint with WebSocketSharp. Echo is attached at path / and answers
 * each message by dispatching on its cmd to DeviceRequest, much like the Fleck service, but it
 * ignores open_door and logs only behind a debug switch. WSService starts the server on the
 * configured port and offers ClientListening, a probe that connects back as a client and reports
 * whether the link is alive.
 */
using System;

using System.Configuration;
using Newtonsoft.Json;

using WebSocketSharp.Server;
using WebSocketSharp;

namespace BLL.Alvotix
{
    public static class AlvotixLock
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
    public class Echo : WebSocketBehavior
    {
        /// <summary>
        /// WebSocketSharp calls this for each message on the session that received it, so Send
        /// answers only that device.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            string json = e.Data;
            string cmd = "";

            Model.Alvotix.RegisterResult.Root ret = new Model.Alvotix.RegisterResult.Root();
            try
            {
                ret = JsonConvert.DeserializeObject<Model.Alvotix.RegisterResult.Root>(json);
            }
            catch (Exception ex)
            {
            }

            // If deserialization failed, the empty Root stays; a JSON null gives a null cmd, which
            // falls to the default echo.
            cmd = ret?.cmd;

            string retJson = "";
            switch (cmd)
            {
                case "register"://注册
                    retJson = DeviceRequest.handleRegister(ret);
                    Send(retJson);
                    break;
                case "subscribe_group"://通知设备关注指定组
                    retJson = DeviceRequest.subscribe_group(ret);
                    Send(retJson);
                    break;
                case "ping":
                    retJson = DeviceRequest.handlePing(ret);
                    Send(retJson);
                    break;
                // get_timestamp and open_door are accepted but get no reply.
                case "get_timestamp":
                    break;
                case "open_door":
                    break;
                case "scan_qrcode":
                    retJson = DeviceRequest.scan_qrcode(ret);
                    Send(retJson);
                    break;
                default:
                    Send(DateTime.Now.ToString("yyyyMMddHHmmsss") + " Connect OK,data: " + json);
                    break;
            }

            // Raw messages reach the access log only when DBUtility.Util.WriteDebugLog is on.
            if (DBUtility.Util.WriteDebugLog) AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.服务.ToString(), json, "E1001");//websocket日志处理
        }
    }
    public class WSService
    {
        public static int port = ConfigurationManager.AppSettings["WSServicePort"] == null ? 8443 : int.Parse(ConfigurationManager.AppSettings["WSServicePort"]);
        public static string WSServiceUrl = ConfigurationManager.AppSettings["WSServiceUrl"] == null ? "127.0.0.1" : ConfigurationManager.AppSettings["WSServiceUrl"];
        /// <summary>
        /// Start failures are written to the websocket log and not rethrown; ClientListening can be
        /// used to learn whether the server answers.
        /// </summary>
        public static void StartListening()
        {
            try
            {
                var wssv = new WebSocketServer(port);
                wssv.Log.Level = LogLevel.Trace;
                wssv.AddWebSocketService<Echo>("/");
                wssv.Start();
                if (wssv.IsListening)
                {
                }
                LogManage.WriteLogWS("启动澎思websocket成功", "启动澎思websocket成功");
            }
            catch (Exception e)
            {
                LogManage.WriteLogWS("启动澎思websocket异常11", "启动澎思websocket异常:" + e.Message + e.StackTrace);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Sends {"cmd":"test"}, which Echo routes to its default branch and echoes back. Returns
        /// true only if the connection is alive after sending, and false on any exception. The
        /// using block closes the client before returning.
        /// </summary>
        public static bool ClientListening()
        {
            bool breturn = false;
            try
            {
                using (WebSocket wsclient = new WebSocket(string.Format("ws://{0}:{1}", WSServiceUrl, port)))
                {
                    wsclient.Connect();
                    wsclient.OnMessage += (sender, e) =>
                    LogManage.WriteLog11("澎思websocket服务运行情况", "Laputa says: " + e.Data);
                    wsclient.Connect();
                    wsclient.Send("{\"cmd\":\"test\"}");
                    if (wsclient.IsAlive)
                    {
                        breturn = true;
                    }
                }
                
            }
            catch (Exception ex)
            {
            }
            return breturn;
        }
    }
}
