/*
 * Converts a DateTime to Unix milliseconds; ToUniversalTime treats Local and Unspecified values as
 * local time.
 */
using System;

namespace DBUtility
{
    public static class DateTimeUtil
    {
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public static long DateTimeToLongTimeStamp(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
