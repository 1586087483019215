using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using BLL;

namespace KSDataSync.Sys
{
    /// <summary>
    /// The timers that run what nothing in the business layer calls by itself, each guarded by
    /// the lock flag the business layer declares for it.
    /// </summary>
    public static class Jobs
    {
        private static readonly List<Timer> timers = new List<Timer>();

        public static void Start()
        {
            Every("LogManageTime", 10, FlushLog);
        }

        public static void Stop()
        {
            foreach (Timer t in timers) t.Dispose();
            timers.Clear();
        }

        /// <summary>Runs job every appSettings[key] seconds (default when unset).</summary>
        private static void Every(string key, int defaultSeconds, Action job)
        {
            int seconds;
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out seconds) || seconds <= 0) seconds = defaultSeconds;
            timers.Add(new Timer(_ => job(), null, seconds * 1000, seconds * 1000));
        }

        /// <summary>Runs job unless the previous run still holds the flag.</summary>
        private static void Guarded(object objLock, Func<bool> processing, Action<bool> setProcessing, Action job)
        {
            lock (objLock)
            {
                if (processing()) return;
                setProcessing(true);
            }
            try { job(); }
            catch (Exception ex) { LogManage.WriteLog11("Jobs", ex.ToString()); }
            finally { lock (objLock) setProcessing(false); }
        }

        /// <summary>Writes the queued log entries (LogManage.WriteLog(title, msg[, db])).</summary>
        public static void FlushLog()
        {
            Guarded(LogManageLoack.objLock, () => LogManageLoack.Processing, v => LogManageLoack.Processing = v,
                () => LogManage.WriteLog(AppDomain.CurrentDomain.BaseDirectory));
        }
    }
}
