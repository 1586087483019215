using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// The people a face record of an AI box names: visitors (FKInfo) and employees (EmpInfo) of
    /// the tenant database given to the constructor.
    /// </summary>
    public partial class FKUserDetail
    {
        /// <summary>
        /// 访客: the visitor with this number; EmpIdFK is its ID number (isIdCard true) or, without
        /// one, the number itself. Outputs are kept when there is no such visitor.
        /// </summary>
        public void GetFKUserDetailByCache(Model.LTPCache mac, string empId, ref string EmpIdFK, ref bool isIdCard)
        {
            DataTable dt = DbHelperSQL.Query(string.Format("SELECT ID,Shenfenzheng FROM {0}FKInfo WHERE ID=@ID", cache.DBPrefix(dbName)),
                new SqlParameter("@ID", int.Parse(empId))).Tables[0];
            if (dt.Rows.Count == 0) return;
            isIdCard = dt.Rows[0]["Shenfenzheng"].ToString() != "";
            EmpIdFK = isIdCard ? dt.Rows[0]["Shenfenzheng"].ToString() : dt.Rows[0]["ID"].ToString();
        }

        /// <summary>访客来访: the visit of this visitor (ID number or number) valid at checkTime gives the record's EmpId and Name.</summary>
        public void GetEmpHLFKByCache(Model.LTPCache mac, DateTime checkTime, string EmpIdFK, ref Model.MegVii.AISnapRec model)
        {
            DataTable dt = DbHelperSQL.Query(string.Format("SELECT TOP 1 ID,Name FROM {0}FKInfo WHERE (Shenfenzheng=@k OR CAST(ID AS varchar(20))=@k) AND StartTime<=@t AND EndTime>=@t ORDER BY ID DESC", cache.DBPrefix(dbName)),
                new SqlParameter("@k", EmpIdFK), new SqlParameter("@t", checkTime)).Tables[0];
            if (dt.Rows.Count == 0) return;
            model.EmpId = Convert.ToInt32(dt.Rows[0]["ID"]);
            model.Name = dt.Rows[0]["Name"].ToString();
        }

        /// <summary>员工: the record takes the employee's name from EmpInfo (kept when there is no such employee).</summary>
        public void GetEmpByCache(Model.LTPCache mac, int empId, ref Model.MegVii.AISnapRec model)
        {
            object name = DbHelperSQL.GetSingle(string.Format("SELECT Name FROM {0}EmpInfo WHERE EmpId=@EmpId", cache.DBPrefix(dbName)), new SqlParameter("@EmpId", empId));
            if (name != null) model.Name = name.ToString();
        }
    }
}
