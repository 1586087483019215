/*
 * Runs SQL text and stored procedures on SQL Server, opening a new connection for each call and
 * disposing it when the call ends. ExecuteSql, GetSingle and Query all use PrepareCommand, which
 * attaches the parameters and opens the connection. Each clears the command's parameters before
 * returning, so the same SqlParameter objects can later be added to another command. RunProcedure
 * builds its own command and adds a return-value parameter to read the procedure's result.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DBUtility
{
    /// <summary>
    /// 数据访问基础类: SQL Server through System.Data.SqlClient, connection string from the
    /// appSettings key "ConnectionString". Tenant databases are reached by three-part names.
    /// </summary>
    public abstract class DbHelperSQL
    {
        /// <summary>
        /// Read once when the class is first used; being public and not readonly, it can be
        /// replaced at run time.
        /// </summary>
        public static string connectionString = ConfigurationManager.AppSettings["ConnectionString"];

        private static SqlCommand PrepareCommand(SqlConnection connection, string SQLString, SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand(SQLString, connection);
            if (cmdParms != null)
            {
                foreach (SqlParameter parameter in cmdParms)
                {
                    // SqlClient does not send a parameter whose Value is null, so the command
                    // would fail with a missing parameter; DBNull sends SQL NULL.
                    if (parameter.Value == null && parameter.Direction == ParameterDirection.Input)
                    {
                        parameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(parameter);
                }
            }
            // The connection is opened here, so every caller gets an open connection and disposes
            // it through its using block.
            connection.Open();
            return cmd;
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        public static int ExecuteSql(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
            {
                int rows = cmd.ExecuteNonQuery();
                // A SqlParameter can belong to only one parameter collection; clearing frees the
                // objects for reuse.
                cmd.Parameters.Clear();
                return rows;
            }
        }

        /// <summary>
        /// 执行查询语句，返回第一行第一列; null when there is no row or the value is NULL
        /// </summary>
        public static object GetSingle(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
            {
                object obj = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                // Both "no row" and a NULL value come back as null, so callers cannot tell them
                // apart.
                return (obj == null || obj == DBNull.Value) ? null : obj;
            }
        }

        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        public static DataSet Query(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                // The filled table is named "ds"; callers read it as Tables[0].
                da.Fill(ds, "ds");
                cmd.Parameters.Clear();
                return ds;
            }
        }

        /// <summary>
        /// 执行存储过程; output parameters hold their values after the call
        /// </summary>
        public static int RunProcedure(string storedProcName, IDataParameter[] parameters, out int rowsAffected)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(storedProcName, connection) { CommandType = CommandType.StoredProcedure })
            {
                foreach (SqlParameter parameter in parameters)
                {
                    cmd.Parameters.Add(parameter);
                }
                // The return value is read after execution; if it is not an int, 0 is returned.
                SqlParameter ret = cmd.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
                connection.Open();
                // ExecuteNonQuery gives -1 when the procedure's statements report no affected
                // rows, for example under SET NOCOUNT ON.
                rowsAffected = cmd.ExecuteNonQuery();
                int result = ret.Value is int ? (int)ret.Value : 0;
                cmd.Parameters.Clear();
                return result;
            }
        }
    }
}
