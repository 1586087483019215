using System;
using System.Configuration;
using System.Text;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>消费记录下载的日期范围 "yyyy-MM-dd~yyyy-MM-dd"</summary>
        public static string FaceCyDownDay = ConfigurationManager.AppSettings["FaceCyDownDay"] ?? "";

        /// <summary>Unix time of a local time: seconds (10 digits), or milliseconds (13) when bflag is false.</summary>
        public static string GetTimeStamp(DateTime dt, bool bflag = true)
        {
            TimeSpan ts = dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return bflag ? ((long)ts.TotalSeconds).ToString() : ((long)ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// Local time of a Unix time in seconds (10 digits) or milliseconds (13), or of a date
        /// text such as "2024-01-02 08:30:00".
        /// </summary>
        public static DateTime GetTime(string timeStamp)
        {
            long t;
            if (!long.TryParse(timeStamp, out t)) return DateTime.Parse(timeStamp);
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (timeStamp.Length > 10 ? start.AddMilliseconds(t) : start.AddSeconds(t)).ToLocalTime();
        }

        private static readonly Random random = new Random();

        /// <summary>A string of len random digits.</summary>
        public static string GenerateRandomNumber(int len)
        {
            StringBuilder sb = new StringBuilder(len);
            lock (random)
            {
                for (int i = 0; i < len; i++) sb.Append((char)('0' + random.Next(10)));
            }
            return sb.ToString();
        }
    }

    /// <summary>公式计算: evaluates a JavaScript text (Jint) and returns its completion value.</summary>
    public static class CustomEval
    {
        public static object eval(string jscript)
        {
            return new Jint.Engine().Evaluate(jscript).ToObject();
        }
    }
}
