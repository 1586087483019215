/*
 * Writes one operation-log row into the AccessLog table of a chosen database, giving every
 * parameter an explicit SQL type and size.
 */
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: AccessLog (操作日志)
    /// </summary>
    public class AccessLog
    {
        /// <summary>
        /// Adds one row to the named database's AccessLog table ("" = the connection's database).
        /// </summary>
        public int Add(Model.AccessLog model, string dbName)
        {
            // The table name is prefixed through cache.DBPrefix, which lets one connection write
            // into another tenant's AccessLog.
            string sql = "INSERT INTO " + cache.DBPrefix(dbName) + "AccessLog(Category,UserID,UserName,ClientIP,ClientName,Level,LogType,Message,LogDate)"
                + " VALUES(@Category,@UserID,@UserName,@ClientIP,@ClientName,@Level,@LogType,@Message,@LogDate)";
            // Returns ExecuteSql's row count. The NVarChar parameters of size 50 cut longer values
            // to 50 characters, while Message uses size -1 (nvarchar(max)) and is sent whole.
            return DbHelperSQL.ExecuteSql(sql,
                new SqlParameter("@Category", SqlDbType.NVarChar, 50) { Value = model.CategoryEnum.ToString() },
                new SqlParameter("@UserID", SqlDbType.Int) { Value = model.UserID },
                new SqlParameter("@UserName", SqlDbType.NVarChar, 50) { Value = model.UserName },
                new SqlParameter("@ClientIP", SqlDbType.NVarChar, 50) { Value = model.ClientIP },
                new SqlParameter("@ClientName", SqlDbType.NVarChar, 50) { Value = model.ClientName },
                new SqlParameter("@Level", SqlDbType.NVarChar, 50) { Value = model.Level },
                new SqlParameter("@LogType", SqlDbType.NVarChar, 50) { Value = model.LogType },
                new SqlParameter("@Message", SqlDbType.NVarChar, -1) { Value = model.Message },
                new SqlParameter("@LogDate", SqlDbType.DateTime) { Value = model.LogDate });
        }
    }
}
