/*
 * Data access for the car-park tables: per-person park permissions, vehicle in/out history,
 * dictionary codes and the park command table. tb_iocar_emp builds most of its SQL from one column
 * list, so its insert, delete, select and parameter set stay in step. A permission's park types
 * are a comma-separated ID string matched with LIKE. Most methods act on the connection's
 * database; the Add overloads, UpdateImage, AllCategory and GetCmd can target another one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: tb_iocar_emp (人员车场权限) of the connection's database; Add also with a
    /// "db.dbo." prefix.
    /// </summary>
    public class tb_iocar_emp
    {
        /// <summary>
        /// This one list drives the INSERT columns, the parameter names, the SELECT list and the
        /// delete's WHERE. A column added here must also exist as a property of the same name on
        /// Model.tb_iocar_emp, because Parameters reads it by reflection.
        /// </summary>
        private const string Columns = "EmpID,ParkTypeIDS,ParkTypeNames,EndDate,Remark,UpdateTime,Flag,XFTime";
        /// <summary>
        /// Wrapping both sides in commas matches whole IDs only: with ParkTypeIDS "3,12", park type
        /// "2" tests ",3,12," for ",2," and fails, while "12" matches.
        /// </summary>
        private const string InPark = "','+ParkTypeIDS+',' LIKE '%,'+@ParkType+',%'";

        public bool Exists(int EmpID)
        {
            return Convert.ToInt32(DbHelperSQL.GetSingle("SELECT COUNT(1) FROM tb_iocar_emp WHERE EmpID=@EmpID", new SqlParameter("@EmpID", EmpID))) > 0;
        }

        public void Add(Model.tb_iocar_emp model)
        {
            Add(model, "");
        }

        public void Add(Model.tb_iocar_emp model, string dbNameStr)
        {
            // Columns.Replace turns "EmpID,ParkTypeIDS,…" into "EmpID,@ParkTypeIDS,…", and the
            // format adds the leading "@", so the VALUES list follows the column order.
            DbHelperSQL.ExecuteSql(string.Format("INSERT INTO {0}tb_iocar_emp({1}) VALUES(@{2})", dbNameStr, Columns, Columns.Replace(",", ",@")), Parameters(model));
        }

        public bool Update(Model.tb_iocar_emp model)
        {
            return DbHelperSQL.ExecuteSql("UPDATE tb_iocar_emp SET ParkTypeIDS=@ParkTypeIDS,ParkTypeNames=@ParkTypeNames,EndDate=@EndDate,Remark=@Remark,UpdateTime=@UpdateTime,Flag=@Flag,XFTime=@XFTime WHERE EmpID=@EmpID", Parameters(model)) > 0;
        }

        /// <summary>Deletes the row equal in every column.</summary>
        public bool Delete(int EmpID, string ParkTypeIDS, string ParkTypeNames, DateTime EndDate, string Remark, DateTime UpdateTime, int Flag, DateTime XFTime)
        {
            Model.tb_iocar_emp model = new Model.tb_iocar_emp { EmpID = EmpID, ParkTypeIDS = ParkTypeIDS, ParkTypeNames = ParkTypeNames, EndDate = EndDate, Remark = Remark, UpdateTime = UpdateTime, Flag = Flag, XFTime = XFTime };
            // Every column is compared with "=", so a row holding NULL in any column never matches
            // and is not deleted, even when the caller passes null for that column.
            return DbHelperSQL.ExecuteSql("DELETE FROM tb_iocar_emp WHERE " + string.Join(" AND ", Array.ConvertAll(Columns.Split(','), c => c + "=@" + c)), Parameters(model)) > 0;
        }

        public Model.tb_iocar_emp GetModel(int EmpID)
        {
            DataTable dt = DbHelperSQL.Query("SELECT " + Columns + " FROM tb_iocar_emp WHERE EmpID=@EmpID", new SqlParameter("@EmpID", EmpID)).Tables[0];
            return dt.Rows.Count > 0 ? RowToModel(dt.Rows[0]) : null;
        }

        public DataSet GetList(string strWhere)
        {
            return DbHelperSQL.Query("SELECT " + Columns + " FROM tb_iocar_emp" + (string.IsNullOrWhiteSpace(strWhere) ? "" : " WHERE " + strWhere));
        }

        public Model.tb_iocar_emp RowToModel(DataRow row)
        {
            // NULL dates become default(DateTime), a NULL Flag becomes 0 and NULL strings become
            // "" through ToString, so the model never carries DBNull.
            Func<string, DateTime> date = c => row[c] == DBNull.Value ? default(DateTime) : (DateTime)row[c];
            return new Model.tb_iocar_emp
            {
                EmpID = Convert.ToInt32(row["EmpID"]),
                ParkTypeIDS = row["ParkTypeIDS"].ToString(),
                ParkTypeNames = row["ParkTypeNames"].ToString(),
                EndDate = date("EndDate"),
                Remark = row["Remark"].ToString(),
                UpdateTime = date("UpdateTime"),
                Flag = row["Flag"] == DBNull.Value ? 0 : Convert.ToInt32(row["Flag"]),
                XFTime = date("XFTime")
            };
        }

        /// <summary>The permissions of a car park renewed (XFTime) since djsj.</summary>
        public DataTable GetXFData(string strParkType, string djsj)
        {
            // djsj is sent as text, and SQL Server converts it for the comparison with XFTime.
            return DbHelperSQL.Query("SELECT " + Columns + " FROM tb_iocar_emp WHERE " + InPark + " AND XFTime>=@djsj",
                new SqlParameter("@ParkType", strParkType ?? ""), new SqlParameter("@djsj", djsj)).Tables[0];
        }

        public bool UpdateStatus(int flag, int EmpID)
        {
            return DbHelperSQL.ExecuteSql("UPDATE tb_iocar_emp SET Flag=@Flag WHERE EmpID=@EmpID", new SqlParameter("@Flag", flag), new SqlParameter("@EmpID", EmpID)) > 0;
        }

        /// <summary>Sets the flag of every permission of the car park.</summary>
        public bool UpdateStatus(int flag, string strParkType)
        {
            return DbHelperSQL.ExecuteSql("UPDATE tb_iocar_emp SET Flag=@Flag WHERE " + InPark, new SqlParameter("@Flag", flag), new SqlParameter("@ParkType", strParkType ?? "")) > 0;
        }

        private static SqlParameter[] Parameters(Model.tb_iocar_emp model)
        {
            // Each value is read by reflection from the property named like the column; null
            // values become DBNull so the statement still binds.
            return Array.ConvertAll(Columns.Split(','), c => new SqlParameter("@" + c, typeof(Model.tb_iocar_emp).GetProperty(c).GetValue(model, null) ?? DBNull.Value));
        }
    }

    /// <summary>
    /// 数据访问类: tb_iocar_history (车辆进出记录); dbNameStr is a "db.dbo." prefix ("" = the
    /// connection's database).
    /// </summary>
    public class tb_iocar_history
    {
        public void Add(Model.tb_iocar_history model)
        {
            Add(model, "");
        }

        public void Add(Model.tb_iocar_history model, string dbNameStr)
        {
            DbHelperSQL.ExecuteSql("INSERT INTO " + dbNameStr + "tb_iocar_history(WebSerId,ioTime,nodeflag,ImgName,ImgUrl) VALUES(@WebSerId,@ioTime,@nodeflag,@ImgName,@ImgUrl)", Parameters(model));
        }

        public void Update(Model.tb_iocar_history model)
        {
            // The match is by ID, and the picture columns are left alone; pictures change only
            // through UpdateImage.
            DbHelperSQL.ExecuteSql("UPDATE tb_iocar_history SET WebSerId=@WebSerId,ioTime=@ioTime,nodeflag=@nodeflag WHERE ID=@ID", Parameters(model));
        }

        public void UpdateImage(Model.tb_iocar_history model)
        {
            UpdateImage(model, "");
        }

        /// <summary>Sets the picture of the record(s) with this WebSerId.</summary>
        public void UpdateImage(Model.tb_iocar_history model, string dbNameStr)
        {
            // The match is by WebSerId, not ID, so every row with that WebSerId receives the same
            // ImgName and ImgUrl; nothing is reported when no row matches.
            DbHelperSQL.ExecuteSql("UPDATE " + dbNameStr + "tb_iocar_history SET ImgName=@ImgName,ImgUrl=@ImgUrl WHERE WebSerId=@WebSerId", 
                new SqlParameter("@ImgName", model.ImgName), new SqlParameter("@ImgUrl", model.ImgUrl), new SqlParameter("@WebSerId", model.WebSerId));
        }

        private static SqlParameter[] Parameters(Model.tb_iocar_history m)
        {
            // New SqlParameter objects are built on each call, because one parameter instance
            // cannot belong to two commands' collections at once.
            return new[]
            {
                new SqlParameter("@ID", m.ID), new SqlParameter("@WebSerId", m.WebSerId), new SqlParameter("@ioTime", m.ioTime),
                new SqlParameter("@nodeflag", m.nodeflag), new SqlParameter("@ImgName", m.ImgName), new SqlParameter("@ImgUrl", m.ImgUrl)
            };
        }
    }

    /// <summary>数据字典 (AllCategory) of a database (bare name; "" = the connection's).</summary>
    public class AllCategory
    {
        private readonly string dbName;

        public AllCategory(string _dbName)
        {
            dbName = _dbName;
        }

        public List<Model.AllCategory> GetModelList(string groupName)
        {
            // Only rows not marked deleted are returned, and only CategoryCode is read; the other
            // fields of each Model.AllCategory stay at their defaults.
            DataTable dt = DbHelperSQL.Query("SELECT CategoryCode FROM " + cache.DBPrefix(dbName) + "AllCategory WHERE GroupName=@GroupName AND deleted=0",
                new SqlParameter("@GroupName", groupName)).Tables[0];
            List<Model.AllCategory> list = new List<Model.AllCategory>();
            foreach (DataRow row in dt.Rows) list.Add(new Model.AllCategory { CategoryCode = row["CategoryCode"].ToString() });
            return list;
        }
    }
}

namespace DAL.PkModel
{
    /// <summary>车场指令 (tb_iocar_cmd); dbNameStr is a "db.dbo." prefix or "".</summary>
    public class GetCmd
    {
        private readonly string dbNameStr;

        public GetCmd(string _dbNameStr)
        {
            dbNameStr = _dbNameStr;
        }

        /// <summary>Marks the command done (1) or failed (-100) with the car park's message.</summary>
        public void Updata(int status, string cmdId, string message)
        {
            // cmdId is converted with Convert.ToInt32, so an id that is not a number throws
            // FormatException before any update. OperTime takes the database server's clock
            // through GETDATE().
            DbHelperSQL.ExecuteSql("UPDATE " + dbNameStr + "tb_iocar_cmd SET OperSing=@OperSing,remark=@remark,OperTime=GETDATE() WHERE ID=@ID",
                new SqlParameter("@OperSing", status), new SqlParameter("@remark", message), new SqlParameter("@ID", Convert.ToInt32(cmdId)));
        }
    }
}
