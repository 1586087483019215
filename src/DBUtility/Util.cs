using System.Configuration;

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
        public static string BSPath = ConfigurationManager.AppSettings["BSPath"] ?? "";
        /// <summary>考勤照片根目录</summary>
        public static string HRServerPhotoPath = ConfigurationManager.AppSettings["HRServerPhotoPath"] ?? "";
        /// <summary>1 工地, 3 会议/多库, 4 多租户, other 单公司</summary>
        public static string SiteAndAttendance = ConfigurationManager.AppSettings["SiteAndAttendance"] ?? "";
        public static string WebCustom = ConfigurationManager.AppSettings["WebCustom"] ?? "";
        public static bool WriteDebugLog = ConfigurationManager.AppSettings["WriteDebugLog"] == "1";
        public static bool Watermark = ConfigurationManager.AppSettings["Watermark"] == "1";
    }
}
