using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: cyCanCi (餐次)
    /// </summary>
    public class cyCanCi
    {
        private readonly string dbName;

        public cyCanCi(string _dbName)
        {
            dbName = _dbName;
        }

        /// <summary>The meal whose period holds the time ("yyyy-MM-dd HH:mm:ss"), null outside every meal.</summary>
        public Model.ObmebexCy.cyCanCi GetModel(string time)
        {
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 XH FROM " + cache.DBPrefix(dbName) + "cyCanCi WHERE KSSJ<=@t AND JSSJ>=@t ORDER BY XH",
                new SqlParameter("@t", DateTime.Parse(time).ToString("HH:mm:ss"))).Tables[0];
            return dt.Rows.Count == 0 ? null : new Model.ObmebexCy.cyCanCi { XH = dt.Rows[0]["XH"].ToString() };
        }
    }
}
