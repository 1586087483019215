using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: cyDEVICE (消费机 and its fee rule)
    /// </summary>
    public class cyDEVICE
    {
        private readonly string dbName;

        public cyDEVICE(string _dbName)
        {
            dbName = _dbName;
        }

        /// <summary>Puts the terminal's cyDEVICE row and fee rule on the cached device; both stay null for other devices.</summary>
        public void SetCache(Model.LTPCache mac)
        {
            DataTable dt = DbHelperSQL.Query("SELECT JH,admin_pwd,groups,repeat_face_time FROM " + cache.DBPrefix(dbName) + "cyDEVICE WHERE machine_sn=@sn",
                new SqlParameter("@sn", mac.machine_sn)).Tables[0];
            if (dt.Rows.Count == 0) return;
            mac.smCyFaceFeeRule = cyCard.ToModel<Model.ObmebexCy.smCyFaceFeeRule>(dt.Rows[0]);
            mac.smCyDEVICE = cyCard.ToModel<Model.ObmebexCy.cyDEVICE>(dt.Rows[0]);
        }
    }
}
