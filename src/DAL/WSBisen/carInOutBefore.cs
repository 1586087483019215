/*
 * Stores car park entry and exit events in t_carInOutBefore: checks for an entry or exit id,
 * inserts, updates a whole row by ID, finds the open entry of a plate and saves picture URLs. The
 * Columns list drives the SQL column names, the parameter names and the model properties read by
 * reflection, so insert, update and lookup stay in step. The database prefix is fixed at
 * construction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.WSBisen
{
    /// <summary>数据访问类: t_carInOutBefore (比森进出场) of a tenant database (bare name; "" = the connection's).</summary>
    public class carInOutBefore
    {
        /// <summary>
        /// Each name must be both a table column and a public property of t_carInOutBefore, since
        /// Parameters and GetLastModel look it up with GetProperty.
        /// </summary>
        private const string Columns = "inID,outID,inLaneId,outLaneId,parkingId,plateNumber,token,inTime,outTime,addtime1,addtime2,paySuccessUrl,paySuccessJson,queryFeeUrl,queryFeeJson,gateControlUrl,gateControlJson";
        private readonly string prefix;

        public carInOutBefore(string dbName)
        {
            prefix = cache.DBPrefix(dbName);
        }

        public bool ExistsInID(string id)
        {
            return Count("inID", id) > 0;
        }

        public bool ExistsOutID(string id)
        {
            return Count("outID", id) > 0;
        }

        private int Count(string column, string id)
        {
            return Convert.ToInt32(DbHelperSQL.GetSingle("SELECT COUNT(1) FROM " + prefix + "t_carInOutBefore WHERE " + column + "=@id", new SqlParameter("@id", id ?? "")));
        }

        public void Add(Model.WSBisen.t_carInOutBefore model)
        {
            // Replace turns "inID,outID,…" into "inID,@outID,…", and the "@" in the format adds
            // the first one, giving "@inID,@outID,…".
            DbHelperSQL.ExecuteSql(string.Format("INSERT INTO {0}t_carInOutBefore({1}) VALUES(@{2})", prefix, Columns, Columns.Replace(",", ",@")), Parameters(model));
        }

        public void Update(Model.WSBisen.t_carInOutBefore model)
        {
            // Builds "inID=@inID,outID=@outID,…" from the same list.
            string set = string.Join(",", Array.ConvertAll(Columns.Split(','), c => c + "=@" + c));
            SqlParameter[] p = Parameters(model);
            // One slot is added for @ID, which is not in Columns but is needed by the WHERE
            // clause.
            Array.Resize(ref p, p.Length + 1);
            p[p.Length - 1] = new SqlParameter("@ID", model.ID);
            DbHelperSQL.ExecuteSql("UPDATE " + prefix + "t_carInOutBefore SET " + set + " WHERE ID=@ID", p);
        }

        /// <summary>The last entry of this plate at this car park that has no exit yet, or null.</summary>
        public Model.WSBisen.t_carInOutBefore GetLastModel(string parkingId, string plateNumber)
        {
            // An entry with outID NULL has not left yet; the newest one by inTime is taken.
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 ID," + Columns + " FROM " + prefix + "t_carInOutBefore WHERE parkingId=@parkingId AND plateNumber=@plateNumber AND outID IS NULL ORDER BY inTime DESC",
                new SqlParameter("@parkingId", parkingId ?? ""), new SqlParameter("@plateNumber", plateNumber ?? "")).Tables[0];
            if (dt.Rows.Count == 0) return null;
            Model.WSBisen.t_carInOutBefore model = new Model.WSBisen.t_carInOutBefore();
            foreach (DataColumn c in dt.Columns)
            {
                object v = dt.Rows[0][c];
                // NULL becomes null, DateTime values stay, ID becomes int and every other value
                // becomes its string form.
                typeof(Model.WSBisen.t_carInOutBefore).GetProperty(c.ColumnName).SetValue(model, v == DBNull.Value ? null : v is DateTime ? v : c.ColumnName == "ID" ? (object)Convert.ToInt32(v) : v.ToString(), null);
            }
            return model;
        }

        /// <summary>Stores the picture URL on the entry or exit with this event id; false when there is none.</summary>
        public bool UpdateImage(Model.WSBisen.get_carInOutBeforePic model)
        {
            // Both statements run; the result is true when either one changed a row, so an id
            // matching an entry or an exit is enough.
            return DbHelperSQL.ExecuteSql("UPDATE " + prefix + "t_carInOutBefore SET inPicUrl=@picUrl WHERE inID=@id; UPDATE " + prefix + "t_carInOutBefore SET outPicUrl=@picUrl WHERE outID=@id",
                new SqlParameter("@id", model.id ?? ""), new SqlParameter("@picUrl", model.picUrl)) > 0;
        }

        private static SqlParameter[] Parameters(Model.WSBisen.t_carInOutBefore model)
        {
            // A null property is sent as DBNull.Value.
            return Array.ConvertAll(Columns.Split(','), c => new SqlParameter("@" + c, typeof(Model.WSBisen.t_carInOutBefore).GetProperty(c).GetValue(model, null) ?? DBNull.Value));
        }
    }
}
