/*
 * Throttles how often each device's last-connection time is written to the database. AddMacTime
 * keeps one MacTimeInfo per serial number in dicMac and marks it for a write when the device is
 * new or its last write is older than the configured interval. UpdateConTime later writes CNTTimes
 * for every marked entry and clears the mark. UpdateIp separately writes a device's user count,
 * firmware edition and, optionally, its IP. The two small classes only expose shared lock objects
 * and flags.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace BLL
{
    public static class MacTimeLoack
    {
        public static object objLock = new object();

        public static bool Processing = false;

    }
    public static class MacTimeAddLoack
    {
        public static object objLock = new object();

        public static bool Processing = false;

    }

    public static class MacTime
    {
        /// <summary>
        /// Keyed by machine_sn. Each value holds the latest device data, the time of the last
        /// successful CNTTimes write and whether a write is pending.
        /// </summary>
        public static Dictionary<string, MacTimeInfo> dicMac = new Dictionary<string, MacTimeInfo>();

        /// <summary>
        /// Minutes between CNTTimes writes for each device, taken from the MacTime setting, or 5
        /// when the setting is absent. A non-numeric value makes int.Parse throw during type
        /// initialization.
        /// </summary>
        private static int intervalMinutes = System.Configuration.ConfigurationManager.AppSettings["MacTime"] == null ? 5 : int.Parse(System.Configuration.ConfigurationManager.AppSettings["MacTime"]);

        public static void AddMacTime(Model.LTPCache _mac)
        {
            AddMacTime(_mac, DateTime.Now);

        }

        /// <summary>
        /// Example with the default of 5: last write at 10:00 and contact at 10:06 gives 10:05 &lt;
        /// 10:06, so update is set and the stored device data is replaced. A contact at 10:04
        /// clears update instead. The stored time is not changed here, only by UpdateConTime.
        /// </summary>
        public static void AddMacTime(Model.LTPCache _mac, DateTime dtCon)
        {
            try
            {
                DateTime dte = dtCon;
                if (dicMac.ContainsKey(_mac.machine_sn))
                {
                    //时间越界5分钟则重新更新数据库
                    var model = dicMac[_mac.machine_sn];
                    if (model.dte.AddMinutes(intervalMinutes) < dte)
                    {
                        dicMac[_mac.machine_sn].update = true;
                        dicMac[_mac.machine_sn].mac = _mac;
                    }
                    else
                    {
                        dicMac[_mac.machine_sn].update = false;
                    }
                }
                else
                {
                    // A new device starts with DateTime.MinValue and update set to true, so the
                    // next UpdateConTime writes it straight away.
                    dicMac.Add(_mac.machine_sn, new MacTimeInfo(_mac, DateTime.MinValue, true));
                }
            }
            catch (Exception)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.Module.ToString()
                        , string.Format("【MacTime】设备：{0}更新设备时间异常", _mac.machine_sn));
            }

        }

        /// <summary>
        /// One pass over dicMac that issues one UPDATE per pending device. Only properties of the
        /// stored objects change, not the dictionary itself, so enumerating Keys is not disturbed
        /// by these assignments.
        /// </summary>
        public static void UpdateConTime()
        {
            string sqlCNTtime = "";
            string SiteAndAttendance = DAL.cache.GetSiteAndAttendance();

            foreach (string key in dicMac.Keys)
            {
                try
                {
                    var model = dicMac[key];
                    if (model.update)
                    {
                        if (SiteAndAttendance == "3" || SiteAndAttendance == "4")
                        {
                            // Under settings "3" and "4" the table is qualified with the device's
                            // database. Any "]" in the name is doubled so it stays inside the
                            // brackets, and a null name becomes empty.
                            string dbName = (model.mac.DBName ?? "").Replace("]", "]]");
                            sqlCNTtime = string.Format("UPDATE [{0}].dbo.Machines SET CNTTimes=GETDATE() WHERE machine_sn=@machine_sn AND Deleted=0", dbName);
                        }
                        else
                        {
                            sqlCNTtime = "UPDATE dbo.Machines SET CNTTimes=GETDATE() WHERE machine_sn=@machine_sn AND Deleted=0";
                        }
                        DBUtility.DbHelperSQL.ExecuteSql(sqlCNTtime, new SqlParameter("@machine_sn", model.mac.machine_sn ?? ""));
                        // Cleared only after ExecuteSql returns. If it throws, the catch logs the
                        // error and update stays true, so the write is tried again on the next
                        // pass.
                        dicMac[key].update = false;
                        dicMac[key].dte = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.Module.ToString()
                        , string.Format("【UpdateConTime】设备：{0}更新设备时间异常，异常信息如下：{1}", key, ex.Message + ex.StackTrace));
                }
            }

        }

        /// <summary>
        /// Writes the user count and edition, and the IP when ip is not blank. Under setting "1"
        /// the row is matched by serial and by Area equal to the device's DeptID, in the default
        /// database. Otherwise it is matched by serial in the device's own database. personCount
        /// goes into the statement without quotes, so it must be numeric text for the statement to
        /// run.
        /// </summary>
        public static void UpdateIp(Model.LTPCache mac, string personCount, string firmware, string ip)
        {
            try
            {
                string sqlMachineInfo = "";
                string SiteAndAttendance = DBUtility.Util.SiteAndAttendance;
                switch (SiteAndAttendance)
                {
                    case "1":
                        if (!string.IsNullOrWhiteSpace(ip))
                        {
                            sqlMachineInfo = string.Format("UPDATE Machines SET usercount={0},edition='{3}',IP='{4}' WHERE machine_sn='{1}' and Area='{2}'", personCount, mac.machine_sn, mac.DeptID, firmware, ip);
                        }
                        else
                        {
                            sqlMachineInfo = string.Format("UPDATE Machines SET usercount={0},edition='{3}' WHERE machine_sn='{1}' and Area='{2}'", personCount, mac.machine_sn, mac.DeptID, firmware);
                        }
                        break;
                    default:
                        if (!string.IsNullOrWhiteSpace(ip))
                        {
                            sqlMachineInfo = string.Format("UPDATE [{2}].dbo.Machines SET usercount={0},edition='{3}',IP='{4}' WHERE machine_sn='{1}'", personCount, mac.machine_sn, mac.DBName, firmware, ip);
                        }
                        else
                        {
                            sqlMachineInfo = string.Format("UPDATE [{2}].dbo.Machines SET usercount={0},edition='{3}' WHERE machine_sn='{1}'", personCount, mac.machine_sn, mac.DBName, firmware);
                        }
                        break;
                }
                DBUtility.DbHelperSQL.ExecuteSql(sqlMachineInfo);
            }
            catch (Exception ex)
            {
                // Failures are queued through LogManage with the message and stack trace, and are
                // not rethrown.
                LogManage.WriteLog(Model.AccessLog.AllLogType.Module.ToString()
                       , string.Format("【UpdateIp】设备：{0}更新设备IP异常，异常信息如下：{1}", mac.machine_sn, ex.Message + ex.StackTrace));
            }

        }
    }

    [Serializable]
    public class MacTimeInfo
    {
        private Model.LTPCache _mac;
        private DateTime _dte = new DateTime(2000, 1, 1);
        private bool _update = false;

        public MacTimeInfo(Model.LTPCache _mac, DateTime _dte, bool _update)
        {
            this.mac = _mac;
            this.dte = _dte;
            this.update = _update;
        }

        public Model.LTPCache mac
        {
            get
            {
                return _mac;
            }
            set { _mac = value; }
        }

        public DateTime dte
        {
            get
            {
                return _dte;
            }
            set { _dte = value; }
        }

        public bool update
        {
            get
            {
                return _update;
            }
            set { _update = value; }
        }
    }
}
