using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using System.Configuration;
using BLL.Ralsatia;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace BLL.Ralsatia
{
    public class WSService
    {
        /// <summary>
        /// 设备端口
        /// </summary>
        public static int port = ConfigurationManager.AppSettings["WSRalsatiaPort"] == null ? 8445 : int.Parse(ConfigurationManager.AppSettings["WSRalsatiaPort"]);

        public static string WSServiceUrl = ConfigurationManager.AppSettings["WSServiceUrl"] == null ? "127.0.0.1" : ConfigurationManager.AppSettings["WSServiceUrl"];


        public static void ClientBack(object state)
        {
        }

        /// <summary>
        /// 返回一个7位数的随机数，request命令时需要。
        /// </summary>
        /// <returns></returns>
        private static int GetRandom()
        {
            Random ro = new Random();
            return ro.Next(1000000, 9999999);  //返回区间[1000000，9999999)之间的整数
        }

        /// <summary>
        /// 开启websocket监测设备动态
        /// </summary>
        public static void StartListening()
        {
            try
            {
                var wssv = new WebSocketServer($"ws://{WSServiceUrl}:{port}");
                wssv.Log.Level = LogLevel.Trace;
                //建立websocket路由,服务器端接收设备端数据  
                wssv.AddWebSocketService<Echo>("/api", s =>
                {
                    // EmitOnPing makes ping frames reach Echo.OnMessage with IsPing set, which is
                    // the only path there that sends the empty binary reply.
                    s.EmitOnPing = true;
                });

                wssv.Start();
                if (wssv.IsListening)
                {
                    LogManage.WriteLogWS("启动MegVii websocket成功", "启动MegVii websocket成功");
                    // This loop holds the calling thread for the server's lifetime, checking every
                    // 20 seconds; Stop runs only after listening ends or when Start did not leave
                    // the server listening.
                    while (wssv.IsListening)
                    {
                        Thread.Sleep(20 * 1000);
                    }
                   
                }
                wssv.Stop();
                LogManage.WriteLog11("启动websocket成功", "启动websocket成功");
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11("启动websocket异常11", "启动websocket异常:" + ex.Message + ex.StackTrace);

            }
            finally
            {

            }
        }
        /// <summary>
        /// 客户端监听websocket连接状态
        /// </summary>
        /// <returns></returns>
        public static bool ClientListening()
        {
            bool flag = false;
            //web client
            try
            {
                using (var ws = new WebSocket($"ws://{WSServiceUrl}:{port}/api"))
                {

                    ws.Connect();
                    ws.OnMessage += (sender, e) =>
                        LogManage.WriteLog11("websocket服务运行情况", "Laputa says: " + e.Data);
                    ws.Connect();
                    // Echo drops a "test" frame without replying, so the result rests only on
                    // IsAlive after connecting; the using block disposes the client afterwards.
                    ws.Send("test");
                    if (ws.IsAlive)
                    {
                        flag = true;
                    }

                }
            }
            catch (Exception ex)
            {

            }
            // Any connection error is caught and reported as false.
            return flag;
        }


    }
}
