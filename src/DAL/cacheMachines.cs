/*
 * Keeps the device list in DataCache under one key and finds a device by serial number, reloading
 * the whole list on any miss before searching again. Serials that are still not found are recorded
 * once in dbo.Machines_sn. LoadMachines picks its source by the SiteAndAttendance mode and fills
 * each LTPCache with its database name and prefix, plus the department ID in mode 1 and the
 * enterprise code in modes 3 and 4.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DBUtility;

namespace DAL
{
    public static partial class cache
    {
        private const string MachinesKey = "LTPCache_Machines";

        /// <summary>
        /// 设备缓存: the device with this serial number, null when it is unknown (its serial is
        /// then recorded in Machines_sn). The list is kept 5 minutes and reloaded on a miss.
        /// </summary>
        public static Model.LTPCache GetCache(string sn)
        {
            List<Model.LTPCache> list = LTP.Common.DataCache.GetCache(MachinesKey) as List<Model.LTPCache>;
            Model.LTPCache mac = list == null ? null : list.FirstOrDefault(c => c.machine_sn == sn);
            // A miss happens both when the cache has expired and when the serial is not in the
            // list, so an unknown device reloads the list on each call.
            if (mac == null)
            {
                list = LoadMachines();
                // The fresh list replaces the cached one with a new 5-minute expiry.
                LTP.Common.DataCache.SetCache(MachinesKey, list, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                mac = list.FirstOrDefault(c => c.machine_sn == sn);
                if (mac == null)
                {
                    // IF NOT EXISTS keeps one row per serial; a null serial is recorded as "".
                    DbHelperSQL.ExecuteSql("IF NOT EXISTS(SELECT 8 FROM dbo.Machines_sn WHERE machine_sn=@sn) INSERT INTO dbo.Machines_sn(machine_sn) VALUES(@sn)", new SqlParameter("@sn", sn ?? ""));
                }
            }
            return mac;
        }

        /// <summary>
        /// The devices of the connection's database (modes 1 and 2) or of every tenant listed in
        /// Enterprise (modes 3 and 4, through the view vv_machines).
        /// </summary>
        private static List<Model.LTPCache> LoadMachines()
        {
            string site = GetSiteAndAttendance();
            // Modes 3 and 4 read every tenant's devices; the inner join drops devices whose
            // db_name has no Enterprise row.
            bool tenants = site == "3" || site == "4";
            DataTable dt = DbHelperSQL.Query(tenants
                ? "SELECT m.*, e.Code FROM vv_machines m JOIN dbo.Enterprise e ON e.DBName=m.[db_name] WHERE m.Deleted=0"
                : "SELECT m.*, '' AS Code FROM dbo.Machines m WHERE m.Deleted=0").Tables[0];
            List<Model.LTPCache> list = new List<Model.LTPCache>();
            foreach (DataRow dr in dt.Rows)
            {
                Model.LTPCache model = new Model.LTPCache
                {
                    ID = Convert.ToInt32(dr["ID"]),
                    machine_sn = dr["machine_sn"].ToString(),
                    MachineAlias = dr["MachineAlias"].ToString(),
                    Area = dr["Area"].ToString(),
                    AreaName = dr["AreaName"].ToString(),
                    devType = Convert.ToInt32(dr["devType"]),
                    devTypeUse = dr["devTypeUse"].ToString(),
                    inout = Convert.ToInt32(dr["inout"]),
                    InSchool = Convert.ToInt32(dr["InSchool"]),
                    PZNO = dr["PZNO"].ToString(),
                    EnableFk = dr["EnableFk"].ToString(),
                    FromTable = "machines",
                    SiteAndAttendance = site,
                    DBName = tenants ? dr["db_name"].ToString() : GetDBName()
                };
                int deptId;
                // In mode 1 Area holds the department ID, so Area "12" gives DeptID 12; a
                // non-numeric Area leaves DeptID unset.
                if (site == "1" && int.TryParse(model.Area, out deptId)) model.DeptID = deptId;
                if (tenants) model.CustomCode = dr["Code"].ToString();
                // DBNameStr gets the "[db].dbo." form used by GetRequest in its queries; it stays
                // unset when the database name is empty.
                if (!string.IsNullOrEmpty(model.DBName)) model.DBNameStr = string.Format("[{0}].dbo.", model.DBName);
                list.Add(model);
            }
            return list;
        }
    }
}
