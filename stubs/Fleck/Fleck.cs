// Stand-in for the Fleck websocket server library, which no package registry here serves: only
// the members Alvotix/WSFleckService.cs calls; the protocol work is done by websocket-sharp.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
    }

    /// <summary>Listens at location ("ws://host:port"); config is called once per connection.</summary>
    public class WebSocketServer
    {
        private readonly string location;
        private WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// supportDualStack is ignored in this stub. In Fleck, it makes the listening socket accept
        /// IPv4 and IPv6 together.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            this.location = location;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
            // This stub serves only the root path. Fleck itself accepts a connection whatever the
            // request path.
            server.AddWebSocketService<Session>("/", s => s.Config = config);
            server.Start();
        }

        private class Connection : IWebSocketConnection
        {
            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = m => { };
            public Action<string> SendText;
            public void Send(string message) { SendText(message); }
        }

        private class Session : WebSocketBehavior
        {
            public Action<IWebSocketConnection> Config;
            private readonly Connection conn = new Connection();

            protected override void OnOpen()
            {
                conn.SendText = Send;
                Config(conn);
                conn.OnOpen();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText) conn.OnMessage(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                conn.OnClose();
            }
        }
    }
}
