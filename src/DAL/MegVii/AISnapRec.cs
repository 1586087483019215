/*
 * Stores one AI-box face recognition record in AISnapRec of the tenant database named at
 * construction.
 */
using System.Data.SqlClient;
using DBUtility;

namespace DAL.MegVii
{
    /// <summary>
    /// 数据访问类: AISnapRec (AI盒子人脸识别记录) of a tenant database
    /// </summary>
    public class AISnapRec
    {
        private readonly string dbName;

        public AISnapRec(string _dbName)
        {
            this.dbName = _dbName;
        }

        public int Add(Model.MegVii.AISnapRec model)
        {
            // The prefix is taken from cache.DBPrefix on each call. All ten columns are filled
            // from the model's fields of the same name.
            string sql = string.Format(@"INSERT INTO {0}AISnapRec(DeptID,MachineID,AreaID,EmpId,temperature,CheckTime,Name,photoname,photopath,SourceTable)
 VALUES(@DeptID,@MachineID,@AreaID,@EmpId,@temperature,@CheckTime,@Name,@photoname,@photopath,@SourceTable)", cache.DBPrefix(dbName));
            // Name, photoname, photopath and SourceTable are stored as "" when null; numbers and
            // CheckTime go in unchanged.
            return DbHelperSQL.ExecuteSql(sql,
                new SqlParameter("@DeptID", model.DeptID),
                new SqlParameter("@MachineID", model.MachineID),
                new SqlParameter("@AreaID", model.AreaID),
                new SqlParameter("@EmpId", model.EmpId),
                new SqlParameter("@temperature", model.temperature),
                new SqlParameter("@CheckTime", model.CheckTime),
                new SqlParameter("@Name", (object)model.Name ?? ""),
                new SqlParameter("@photoname", (object)model.photoname ?? ""),
                new SqlParameter("@photopath", (object)model.photopath ?? ""),
                new SqlParameter("@SourceTable", (object)model.SourceTable ?? ""));
        }
    }
}
