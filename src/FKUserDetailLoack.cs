/*
 * Exposes one static lock object and one static processing flag.
 */
using Model;
using System.Collections.Concurrent;

namespace BLL
{
    public static class FKUserDetailLoack
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
}
