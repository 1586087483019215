/*
 * Shared static lock object and Processing flag for callers to coordinate on.
 */
using System.Data.SqlClient;

namespace BLL.WO
{
    /// <summary>
    /// 上传指令锁
    /// </summary>
    public static class MacCommandLock
    {
        public static object objLock = new object();

        public static bool Processing = false;
    }
}
