/*
 * A second static lock object and Processing flag, separate from MacCommandLock's.
 */
namespace BLL.WO
{
    /// <summary>
    /// 心跳锁
    /// </summary>
    public static class MacLock
    {
        public static object objLock = new object();

        public static bool Processing = false;
    }
}
