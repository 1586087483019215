using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DBUtility
{
    /// <summary>
    /// 公共方法与配置: the site's appSettings and the helpers the business layer calls.
    /// </summary>
    public static partial class Util
    {
        /// <summary>人事网站地址 (no trailing "/")</summary>
        public static string BSUrl = ConfigurationManager.AppSettings["BSUrl"] ?? "";
        /// <summary>人事网站物理路径</summary>
        public static string BSPath = SitePath(ConfigurationManager.AppSettings["BSPath"]);
        /// <summary>考勤照片根目录</summary>
        public static string HRServerPhotoPath = SitePath(ConfigurationManager.AppSettings["HRServerPhotoPath"]);
        /// <summary>1 工地, 3 会议/多库, 4 多租户, other 单公司</summary>
        public static string SiteAndAttendance = ConfigurationManager.AppSettings["SiteAndAttendance"] ?? "";
        public static string WebCustom = ConfigurationManager.AppSettings["WebCustom"] ?? "";
        public static bool WriteDebugLog = ConfigurationManager.AppSettings["WriteDebugLog"] == "1";
        public static bool Watermark = ConfigurationManager.AppSettings["Watermark"] == "1";

        /// <summary>A folder setting; a relative one is taken under the site's folder.</summary>
        private static string SitePath(string folder)
        {
            return string.IsNullOrEmpty(folder) ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
        }
    
        /// <summary>
        /// Saves a base64 picture as fullPath (creating dir); the path, or null when the text is
        /// not a picture or cannot be written.
        /// </summary>
        public static string Base64StringToImage(string base64, string dir, string fullPath)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image.FromStream(ms)) { }
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(fullPath, bytes);
                return fullPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool Base64GenImagePath_Save(string base64, string dir, string fullPath)
        {
            return Base64StringToImage(base64, dir, fullPath) != null;
        }

        public static string GetBase64FromImage(string path)
        {
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }

        /// <summary>
        /// The picture with the person, time and direction written on it, as base64 ("" when it
        /// is not a picture).
        /// </summary>
        public static string Base64GenImagePath_Watermark(string code, string name, string base64, string guid, string recogTime, string inout)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64)))
                using (Bitmap bmp = new Bitmap(Image.FromStream(ms)))
                using (Graphics g = Graphics.FromImage(bmp))
                using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, bmp.Height / 30)))
                using (MemoryStream outStream = new MemoryStream())
                {
                    string text = string.Format("{0} {1}\n{2} {3}", code, name, recogTime, inout == "1" ? "出" : "进");
                    g.DrawString(text, font, Brushes.Red, 2, 2);
                    bmp.Save(outStream, ImageFormat.Jpeg);
                    return Convert.ToBase64String(outStream.ToArray());
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Unix time in seconds to local time.</summary>
        public static DateTime TicksToDateBySeconds(long seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }

        public static string GetMD5LowerCode(string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", "").ToLower();
            }
        }
    }
}
