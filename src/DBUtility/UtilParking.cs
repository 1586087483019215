using System;
using System.Configuration;
using System.Net;

namespace DBUtility
{
    /// <summary>车场 settings and the snapshot download.</summary>
    public static partial class Util
    {
        /// <summary>佳顺车场下发方式: 2 按指令表 tb_iocar_cmd, other 按 EmpInfo 的同步列</summary>
        public static int ChepaiUpType = int.TryParse(ConfigurationManager.AppSettings["ChepaiUpType"], out int upType) ? upType : 1;
        /// <summary>本机地址 (CpTcpServer.StartClientListening)</summary>
        public static string ServeIP = ConfigurationManager.AppSettings["ServeIP"] ?? "127.0.0.1";
        /// <summary>比森停车云地址 (no trailing "/")</summary>
        public static string BisenUrl = ConfigurationManager.AppSettings["BisenUrl"] ?? "";

        /// <summary>Downloads url to filePath; false with the error when it cannot.</summary>
        public static bool UrlToSaveImage(string url, string filePath, ref string error)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
