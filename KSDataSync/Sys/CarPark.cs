using System.Configuration;
using BLL;

namespace KSDataSync.Sys
{
    /// <summary>The JiaShun car-park TCP server (CpTcpServer) on the "CpTcpPort" setting; none when it is 0.</summary>
    public static class CarPark
    {
        public static CpTcpServer Server;

        public static void Start()
        {
            int port;
            if (!int.TryParse(ConfigurationManager.AppSettings["CpTcpPort"], out port) || port <= 0) return;
            Server = new CpTcpServer();
            Server.OpenServer(port);
        }
    }
}
