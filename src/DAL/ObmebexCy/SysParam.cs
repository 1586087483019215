/*
 * Reads one group of system parameters of a tenant database as a name-to-value map, held in
 * DataCache for 60 seconds so repeated lookups within that time skip the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using LTP.Common;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: SysParam (系统参数 by SysType)
    /// </summary>
    public class SysParam
    {
        private readonly string dbName;

        public SysParam(string _dbName)
        {
            dbName = _dbName;
        }

        /// <summary>The group's parameters by name, kept 60 seconds.</summary>
        public Dictionary<string, string> GetModelCache60(int groupID)
        {
            // The key includes both the database name and the group, so each tenant and each group
            // gets its own cache entry.
            string key = "SysParam_" + dbName + "_" + groupID;
            // A missing entry, or one of another type, gives null and triggers a reload.
            Dictionary<string, string> map = DataCache.GetCache(key) as Dictionary<string, string>;
            if (map == null)
            {
                map = new Dictionary<string, string>();
                foreach (DataRow dr in DbHelperSQL.Query("SELECT ParaName,ParaValue FROM " + cache.DBPrefix(dbName) + "SysParam WHERE SysType=@g",
                    new SqlParameter("@g", groupID)).Tables[0].Rows)
                {
                    // If a ParaName repeats, the last row read wins.
                    map[dr["ParaName"].ToString()] = dr["ParaValue"].ToString();
                }
                // The entry is stored with an expiry 60 seconds ahead and a zero sliding span.
                DataCache.SetCache(key, map, DateTime.Now.AddSeconds(60), TimeSpan.Zero);
            }
            return map;
        }
    }
}
