using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    public static partial class cache
    {
        /// <summary>
        /// 工地人员 (WO): the site's employee registered on the WO cloud as personGuid, with its
        /// department, ID number, IC card and attendance number (0 and "" when there is none).
        /// </summary>
        public static void GetGongDiEmpWO(int area, string personGuid, ref int deptId, ref string face_template, ref string ic, ref string uid)
        {
            DataRow dr = EmpWO("SELECT DeptID,Shenfenzheng,cardnumber,Kaoqinhao FROM dbo.EmpInfo WHERE DeptID=@area AND UP_GuID_WO=@guid",
                new SqlParameter("@area", area), new SqlParameter("@guid", personGuid ?? ""));
            deptId = dr == null ? 0 : (int)dr["DeptID"];
            face_template = dr == null ? "" : dr["Shenfenzheng"].ToString();
            ic = dr == null ? "" : dr["cardnumber"].ToString();
            uid = dr == null ? "" : dr["Kaoqinhao"].ToString();
        }

        /// <summary>
        /// 人事人员 (WO): the employee of the database (prefix "[db].dbo." or "") registered on the
        /// WO cloud as personGuid, with its ID number, IC card and attendance number ("" when none).
        /// </summary>
        public static void GetBSEmpWO(string dbName, string personGuid, ref string face_template, ref string ic, ref string uid)
        {
            DataRow dr = EmpWO("SELECT Shenfenzheng,cardnumber,Kaoqinhao FROM " + dbName + "EmpInfo WHERE UP_GuID_WO=@guid", new SqlParameter("@guid", personGuid ?? ""));
            face_template = dr == null ? "" : dr["Shenfenzheng"].ToString();
            ic = dr == null ? "" : dr["cardnumber"].ToString();
            uid = dr == null ? "" : dr["Kaoqinhao"].ToString();
        }

        private static DataRow EmpWO(string sql, params SqlParameter[] p)
        {
            DataTable dt = DbHelperSQL.Query(sql, p).Tables[0];
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }
    }
}
