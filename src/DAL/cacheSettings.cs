/*
 * Reads the attendance photo root from appSettings, giving "" when the key is missing.
 */
using System.Configuration;

namespace DAL
{
    public static partial class cache
    {
        /// <summary>考勤照片根目录 (setting HRServerPhotoPath)</summary>
        public static string GetHRServerPhotoPath()
        {
            return ConfigurationManager.AppSettings["HRServerPhotoPath"] ?? "";
        }
    }
}
