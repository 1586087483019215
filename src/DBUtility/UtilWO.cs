using System;
using System.Configuration;
using System.Drawing;
using System.IO;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>WO云平台地址 (no trailing "/"; the API is WOUrl/v1/{appId}/...)</summary>
        public static string WOUrl = ConfigurationManager.AppSettings["WOUrl"] ?? "https://wo-api.uni-ubi.com";

        /// <summary>true when the photo file is the '无' placeholder: empty or no picture.</summary>
        public static bool GetImageIsDefault(string filePath)
        {
            try
            {
                using (FileStream fs = File.OpenRead(filePath))
                using (Image.FromStream(fs))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>宇泛 (WO) device serial: longer than 10 characters, as the WO device passes select them.</summary>
        public static bool IsYuFan(string machine_sn)
        {
            return machine_sn != null && machine_sn.Length > 10;
        }
    }
}
