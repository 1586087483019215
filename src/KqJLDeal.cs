/*
 * Tracks which attendance databases have had device activity and runs their processing procedures.
 * AddDBTime records each database name in dicDB with its first-seen time and sets an update flag,
 * under KqJLDealAddLoack.objLock. DealKqJl copies the keys under that same lock, then runs
 * P_KqJLDeal and P_KqPhotoesDeal once for each key. These run database-qualified in
 * SiteAndAttendance modes "3" and "4", and unqualified otherwise. Each database is handled in its
 * own try, so one failure is logged without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using DbHelperSQL = DBUtility.DbHelperSQL;
using DBUtility;
using LTP.Common;
using Newtonsoft.Json;
using DAL;
using System.Configuration;
using Model;


namespace BLL
{
    #region 考勤记录处理
    /// <summary>
    /// 处理加锁
    /// </summary>
    public static class KqJLDealLoack
    {
        public static Object objLock = new Object();
        public static bool Processing = false;//处理中加锁
    }
    public static class KqJLDealAddLoack
    {
        /// <summary>
        /// objLock guards dicDB for both AddDBTime and DealKqJl.
        /// </summary>
        public static Object objLock = new Object();
        public static bool Processing = false;//处理中加锁
    }
    public static class KqJLDeal
    {
        /// <summary>
        /// Defaults to 5 minutes. A non-numeric setting makes int.Parse throw during type
        /// initialization, which surfaces as a TypeInitializationException on first use.
        /// </summary>
        private static int intervalMinutes = ConfigurationManager.AppSettings["KqJLDealTime"] == null ? 5 : int.Parse(ConfigurationManager.AppSettings["KqJLDealTime"]);
        /// <summary>
        /// Read once when the class is first used, so a change to the mode needs a restart.
        /// </summary>
        private static string SiteAndAttendance = cache.GetSiteAndAttendance();
        /// <summary>
        /// Keyed by device DBName, holding when that database was first seen and whether it is due.
        /// </summary>
        public static Dictionary<string, DBTimeInfo> dicDB = new Dictionary<string, DBTimeInfo>();
        /// <summary>
        /// 实时加入需要更新的db
        /// </summary>
        /// <param name="_mac"></param>
        public static void AddDBTime(Model.LTPCache _mac)
        {
            // The flag is checked outside the lock, so a call arriving while another AddDBTime is
            // busy returns without recording. DealKqJl does not set this flag, so calls made while
            // it holds the lock wait instead.
            if (!KqJLDealAddLoack.Processing)
            {
                lock (KqJLDealAddLoack.objLock)
                {
                    try
                    {
                        KqJLDealAddLoack.Processing = true;
                        var dte = DateTime.Now;
                        if (dicDB.ContainsKey(_mac.DBName))
                        {
                            //如果db内的datetime加上设定分钟数小于需要更新的dte
                            //那么需要设置update=true
                            DBTimeInfo dm = dicDB[_mac.DBName];
                            // dte is only set when the key is added, so it stays the first-seen
                            // time. With an interval of 5 and a first add at 10:00, a call at
                            // 10:03 sets update false and any call after 10:05 sets it true.
                            if (dm.dte.AddMinutes(intervalMinutes) < dte)
                            {
                                dicDB[_mac.DBName].update = true;
                            }
                            else
                            {
                                dicDB[_mac.DBName].update = false;
                            }
                        }
                        else
                        {
                            // A new database starts with update already true.
                            dicDB.Add(_mac.DBName, new DBTimeInfo(_mac.DBName, dte, true));
                        }
                        KqJLDealAddLoack.Processing = false;
                    }
                    catch (Exception)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【KqJLDeal】设备：{0}更新设备记录处理时间异常", _mac.machine_sn));
                        // Cleared here too, so an exception cannot leave later calls skipping
                        // forever.
                        KqJLDealAddLoack.Processing = false;
                    }
                    finally
                    {
                    }
                }


            }
        }


        /// <summary>
        /// 处理考勤记录到考勤正式表
        /// </summary>
        public static void DealKqJl()
        {
            // Runs both procedures for every database in dicDB, whatever its update flag.
            string P_KqJLDeal = "";
            string P_KqPhotoesDeal = "";
            List<string> keys;
            // Copying the keys under the lock lets AddDBTime add entries while this loop runs
            // without breaking the enumeration.
            lock (KqJLDealAddLoack.objLock) keys = new List<string>(dicDB.Keys);
            foreach (var item in keys)
            {
                try
                {
                    DBTimeInfo dm;
                    lock (KqJLDealAddLoack.objLock) dm = dicDB[item];
                    //非检测到公司的库，要用【】
                    if (SiteAndAttendance == "3" || SiteAndAttendance == "4")
                    {
                        // The name is bracketed with "]" doubled, so "Co]A" gives " exec
                        // [Co]]A].dbo.P_KqJLDeal".
                        P_KqJLDeal = string.Format(" exec [{0}].dbo.P_KqJLDeal", item.Replace("]", "]]"));
                        P_KqPhotoesDeal = string.Format(" exec [{0}].dbo.P_KqPhotoesDeal", item.Replace("]", "]]"));
                        DbHelperSQL.ExecuteSql(P_KqJLDeal);
                        DbHelperSQL.ExecuteSql(P_KqPhotoesDeal);
                    }
                    else
                    {
                        // In other modes the same unqualified procedures run once for each tracked
                        // key, against the connection's default database.
                        P_KqJLDeal = " exec dbo.P_KqJLDeal";
                        P_KqPhotoesDeal = " exec dbo.P_KqPhotoesDeal";
                        DbHelperSQL.ExecuteSql(P_KqJLDeal);
                        DbHelperSQL.ExecuteSql(P_KqPhotoesDeal);
                    }
                    LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【DealKqJl】数据库{0}处理考勤记录到正式表成功", item), item);
                }
                catch (Exception e)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【DealKqJl】数据库{0}处理考勤记录到正式表异常，异常信息如下：{1}", item, e.Message + e.StackTrace), item);
                }
                finally
                {

                }
            }

        }



    }


    /// <summary>
    /// 更新数据库时间级别内存模型
    /// </summary>
    [Serializable]
    public class DBTimeInfo
    {
        private string _db;
        private DateTime _dte = new DateTime(2000, 1, 1);
        private bool _update = false;
        /// <summary>
        /// Holds a database name, its first-seen time and the due flag used by KqJLDeal. A new
        /// instance defaults the time to 2000-01-01 until the constructor sets it.
        /// </summary>
        public DBTimeInfo(string _db, DateTime _dte, bool _update)
        {
            this.db = _db;
            this.dte = _dte;
            this.update = _update;
        }
        public string db
        {
            get { return _db; }
            set { _db = value; }

        }
        public DateTime dte
        {
            get { return _dte; }
            set { _dte = value; }

        }
        public bool update
        {
            get { return _update; }
            set { _update = value; }

        }

    }
    #endregion
}
