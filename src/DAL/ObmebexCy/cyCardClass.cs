/*
 * Reads a card class by ID and keeps the model in DataCache for 60 seconds per database and level,
 * so repeated lookups within that time skip the query.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using LTP.Common;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: cyCardClass (卡类), kept 60 seconds
    /// </summary>
    public class cyCardClass
    {
        private readonly string dbName;

        public cyCardClass(string _dbName)
        {
            dbName = _dbName;
        }

        /// <summary>The card class, null when there is none.</summary>
        public Model.ObmebexCy.cyCardClass GetModelByCache(string cardLevel)
        {
            // The database name in the key keeps tenants that use the same level apart.
            string key = "cyCardClass_" + dbName + "_" + cardLevel;
            Model.ObmebexCy.cyCardClass model = DataCache.GetCache(key) as Model.ObmebexCy.cyCardClass;
            if (model == null)
            {
                DataTable dt = DbHelperSQL.Query("SELECT * FROM " + cache.DBPrefix(dbName) + "cyCardClass WHERE ID=@ID", new SqlParameter("@ID", cardLevel ?? "")).Tables[0];
                // A missing class is not cached, so each lookup for it queries again.
                if (dt.Rows.Count == 0) return null;
                model = cyCard.ToModel<Model.ObmebexCy.cyCardClass>(dt.Rows[0]);
                DataCache.SetCache(key, model, DateTime.Now.AddSeconds(60), TimeSpan.Zero);
            }
            return model;
        }
    }
}
