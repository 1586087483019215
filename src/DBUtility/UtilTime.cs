using System;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>
        /// A device time as local time: unix seconds (10 digits) or milliseconds (13 digits), or a
        /// date text such as "2024-01-02 08:30:00".
        /// </summary>
        public static DateTime GetTime(string time)
        {
            long t;
            if (!long.TryParse(time, out t)) return DateTime.Parse(time);
            return t > 9999999999 ? TicksToDateBySeconds(t / 1000).AddMilliseconds(t % 1000) : TicksToDateBySeconds(t);
        }

        /// <summary>时间戳 of a local time: unix seconds when bflag, else milliseconds.</summary>
        public static long GetTimeStamp(DateTime time, bool bflag = true)
        {
            long ms = (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return bflag ? ms / 1000 : ms;
        }
    }
}
