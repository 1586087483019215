using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using BLL;
using BLL.FaceLock;
using BLL.WO;
using DBUtility;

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
            Every("LogManageTime", 10, 1, FlushLog);
            Every("KqJLDealTime", 5, 60, DealKqJl);
            Every("MacTime", 5, 60, UpdateConTime);
            Every("EmpListTime", 60, 1, LoadEmpLists);
            Every("FKUserDetailTime", 30, 1, SaveVisitorPhotos);
            Every("FaceLockTime", 60, 1, FaceLockRound);
            Every("WOTaskTime", 30, 1, WOTask);
            Every("WOOpenDoorTime", 5, 1, WOOpenDoor);
        }

        public static void Stop()
        {
            foreach (Timer t in timers) t.Dispose();
            timers.Clear();
        }

        /// <summary>Runs job every appSettings[key] units of unitSeconds (default when unset).</summary>
        private static void Every(string key, int defaultValue, int unitSeconds, Action job)
        {
            int value;
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out value) || value <= 0) value = defaultValue;
            timers.Add(new Timer(_ => job(), null, value * unitSeconds * 1000, value * unitSeconds * 1000));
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
    
        /// <summary>Moves the temporary attendance and photo rows of each database that had records.</summary>
        public static void DealKqJl()
        {
            Guarded(KqJLDealLoack.objLock, () => KqJLDealLoack.Processing, v => KqJLDealLoack.Processing = v, KqJLDeal.DealKqJl);
        }

        /// <summary>Writes the last contact time of the devices that called in.</summary>
        public static void UpdateConTime()
        {
            Guarded(MacTimeLoack.objLock, () => MacTimeLoack.Processing, v => MacTimeLoack.Processing = v, MacTime.UpdateConTime);
        }

        /// <summary>Refreshes the attendance-number map of each database that had records (EmpInfo.GetEmpID).</summary>
        public static void LoadEmpLists()
        {
            foreach (string db in KqJLDeal.dicDB.Keys.ToList())
            {
                EmpInfo.GetDBEmpList(new Model.LTPCache { DBName = db });
            }
        }

        /// <summary>Saves the queued visitor ID photos (FKUserDetail.WriteData).</summary>
        public static void SaveVisitorPhotos()
        {
            Guarded(FKUserDetailLoack.objLock, () => FKUserDetailLoack.Processing, v => FKUserDetailLoack.Processing = v, FKUserDetail.WriteData);
        }

        /// <summary>One face-lock key-sync round (bind locks, register and delete pending keys) with the lock cloud of the settings.</summary>
        public static void FaceLockRound()
        {
            Guarded(TaskLock.FaceLockLk.objLock, () => TaskLock.FaceLockLk.Processing, v => TaskLock.FaceLockLk.Processing = v,
                () => new TaskLock().SetTask(Setting("FaceLockUrl"), Setting("DeptId"), Setting("FaceLockToken"), DAL.cache.GetSiteAndAttendance()));
        }

        /// <summary>WO cloud round of each tenant (YunModel.SetTask): devices, people and photos, webhook, device commands.</summary>
        public static void WOTask()
        {
            Guarded(YunModelLock.objLock, () => YunModelLock.Processing, v => YunModelLock.Processing = v, () => WO().SetTask(WOToken()));
        }

        /// <summary>WO cloud remote door openings of each tenant (YunModel.SetOpenTask).</summary>
        public static void WOOpenDoor()
        {
            Guarded(YunOpenDoorLock.objLock, () => YunOpenDoorLock.Processing, v => YunOpenDoorLock.Processing = v, () => WO().SetOpenTask(WOToken()));
        }

        private static string Setting(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? "";
        }

        /// <summary>The rounds with the WO settings; the photo path (mode 1) is the HR site's folder, where EmpPhotoNow points.</summary>
        private static YunModel WO()
        {
            return new YunModel(Setting("yf_AppKey"), Setting("yf_AppSecret"), Setting("yf_AppId"), Util.BSPath, Util.SiteAndAttendance, Setting("yf_Url1"), Setting("yf_Url2"), Setting("yf_Url3"));
        }

        /// <summary>The WO token (kept 6 hours by WOBLL), "" when the cloud refuses.</summary>
        private static string WOToken()
        {
            return new WOBLL(Setting("yf_AppKey"), Setting("yf_AppSecret"), Setting("yf_AppId"), Util.BSPath, Util.SiteAndAttendance).token;
        }
    }
}
