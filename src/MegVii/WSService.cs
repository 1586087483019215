/*
 * Hosts the Echo device handler on a local WebSocket server at /api/websocket. StartListening
 * blocks its thread for as long as the server listens, and ClientListening connects as a client to
 * check that the endpoint answers.
 */
using System;
using System.Threading;
using WebSocketSharp.Server;
using WebSocketSharp;
namespace BLL.MegVii
{
    public class WSService
    {
        /// <summary>
        /// The port comes from the WSMegViiPort app setting and defaults to 8444. A non-numeric
        /// value makes int.Parse throw when the type is first initialized.
        /// </summary>
        public static int port = System.Configuration.ConfigurationManager.AppSettings["WSMegViiPort"] == null ? 8444 : int.Parse(System.Configuration.ConfigurationManager.AppSettings["WSMegViiPort"]);
        public static string WSServiceUrl = System.Configuration.ConfigurationManager.AppSettings["WSServiceUrl"] == null ? "127.0.0.1" : System.Configuration.ConfigurationManager.AppSettings["WSServiceUrl"];
        public static void ClientBack(Object state)
        {

        }
        
        private static int  GetRandom()
        {
            Random rd = new Random();
            // Random.Next excludes its upper bound, so the result lies between 1000000 and
            // 9999998.
            return rd.Next(1000000, 9999999);
        }

        /// <summary>
        /// 启动服务端服务
        /// </summary>
        public static void StartListening()
        {
            try
            {
                
                var wssv = new WebSocketServer(string.Format("ws://{0}:{1}", WSServiceUrl, port));
                wssv.Log.Level = LogLevel.Fatal;

                wssv.AddWebSocketService<Echo>(@"/api/websocket", s =>
                {
                    s.EmitOnPing = true;//收到ping时触发OnMessage
                });
                wssv.Start();
                if (wssv.IsListening)
                {
                    LogManage.WriteLogKS("启动MegVii websocket成功", "启动MegVii websocket成功");

                    // The method does not return while the server listens; it checks IsListening
                    // every 20 seconds, so it must run on its own thread.
                    while (wssv.IsListening)
                    { System.Threading.Thread.Sleep(20000); }

                }
                wssv.Stop();

                LogManage.WriteLogKS("启动websocket成功", "启动websocket成功");

            }
            catch (Exception ex)
            {
                LogManage.WriteLogKS("启动websocket异常11", "启动websocket异常:" + ex.Message + ex.StackTrace);
            }

            finally
            {
            }


            return;



        }
        /// <summary>
        /// 客户端监听
        /// </summary>
        public static bool ClientListening()
        {
            bool success = false;
            try
            {
                // Connects to the service's own endpoint. The using block closes the client before
                // the method returns.
                using (var ws = new WebSocket(string.Format("ws://{0}:{1}/api/websocket", WSServiceUrl, port), new string[] { }))
                {
                    ws.Connect();
                    ws.OnMessage += (sender, e) => LogManage.WriteLogKS("websocket服务运行情况", "Laputa says: " + e.Data);
                    ws.Connect();
                    // Echo.OnMessage drops the literal "test", so this probe gets no reply, and
                    // success depends only on IsAlive.
                    ws.Send("test");
                    if (ws.IsAlive)
                    {
                        success = true;

                    }
                }

            }
            catch (Exception)
            {

            }
            return success;
        }
   

        #region(废弃) 接收发送数据
     
        private static Action<Echo> serviceInitializer;
        private static EventHandler<MessageEventArgs> messageHandler;


        #endregion

    }
}
