// Stand-in for the LTP.Common library's DataCache, which no package registry serves:
// only the members this project calls, kept in the ASP.NET runtime cache.
using System;
using System.Web;

namespace LTP.Common
{
    public static class DataCache
    {
        public static object GetCache(string CacheKey)
        {
            return HttpRuntime.Cache[CacheKey];
        }

        /// <summary>
        /// Stores a value until the absolute time (or while used within the sliding span);
        /// a null value removes the key.
        /// </summary>
        public static void SetCache(string CacheKey, object objObject, DateTime absoluteExpiration, TimeSpan slidingExpiration)
        {
            if (objObject == null)
            {
                HttpRuntime.Cache.Remove(CacheKey);
                return;
            }
            HttpRuntime.Cache.Insert(CacheKey, objObject, null,
                slidingExpiration == TimeSpan.Zero ? absoluteExpiration : System.Web.Caching.Cache.NoAbsoluteExpiration,
                slidingExpiration);
        }
    }
}
