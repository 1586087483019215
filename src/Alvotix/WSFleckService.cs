/*
 * Runs a Fleck websocket server. Its message handler deserializes each device message, dispatches
 * on the cmd to DeviceRequest and sends the returned JSON back on the same socket. Open sockets
 * are kept in a locked list, and status holds the text of the last event or message.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Fleck;
namespace BLL.Alvotix
{
    public class WSFleckService
    {
        /// <summary>
        /// Overwritten by every open, close and message event.
        /// </summary>
        static string status = "";

        public static void StartListening()
        {
            FleckLog.Level = LogLevel.Info;
            var allSockets = new List<IWebSocketConnection>();

            // The listening address comes from WSFleckUrl, with a built-in fallback when the
            // setting is absent.
            var server = new WebSocketServer(System.Configuration.ConfigurationManager.AppSettings["WSFleckUrl"] ?? "ws://192.168.1.227:8440", true);
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    status = "Open!";
                    lock (allSockets) allSockets.Add(socket);
                };
                socket.OnClose = () =>
                {
                    status = "Close!";
                    lock (allSockets) allSockets.Remove(socket);
                };
                socket.OnMessage = message =>
                {
                    status = message; //用于测试

                    #region//message又澎思服务端传来的数据
                    string json = message;
                    string cmd = "";

                    Model.Alvotix.RegisterResult.Root ret = new Model.Alvotix.RegisterResult.Root();
                    try
                    {
                        // A parse failure is swallowed and leaves the new empty Root in place. A
                        // literal null gives a null ret, which ?. turns into a null cmd; that
                        // matches no case and reaches default, which echoes the raw text.
                        ret = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Alvotix.RegisterResult.Root>(json);
                    }
                    catch (Exception ex)
                    {
                    }

                    cmd = ret?.cmd;

                    string retJson = "";
                    switch (cmd)
                    {
                        case "register"://注册
                            retJson = DeviceRequest.handleRegister(ret);
                            break;
                        case "subscribe_group"://通知设备关注指定组
                            retJson = DeviceRequest.subscribe_group(ret);
                            break;
                        case "ping":
                            retJson = DeviceRequest.handlePing(ret);
                            break;
                        // get_timestamp leaves retJson empty, so the check below sends no reply.
                        case "get_timestamp":
                            break;
                        case "scan_qrcode":
                            retJson = DeviceRequest.scan_qrcode(ret);
                            break;
                        default:
                            retJson = DateTime.Now.ToString("yyyyMMddHHmmsss") + " Connect OK,data: " + json;
                            break;
                    }
                    //服务端响应设备端的公共处理块
                    if (retJson != "") socket.Send(retJson);

                  
                    #endregion
                    // Every raw message is logged after any reply has been sent.
                    AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.服务.ToString(), json, "E1001");//websocket日志处理
                };

            });
            // Runs once, right after Start returns, against the connections in the list at that
            // moment.
            lock (allSockets)
            foreach (var socket in allSockets.ToList())
            {
                socket.Send("121212");
            }



        }
    }
}
