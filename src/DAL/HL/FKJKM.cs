using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.HL
{
    /// <summary>
    /// 访客预约 (FkVisit) and device areas (MachineArea) of the connection's database.
    /// </summary>
    public static class FKJKM
    {
        /// <summary>A visitor valid now (FkState 1) with this ID number: its ID and name, else 0.</summary>
        public static void GetFkInfo(string Shenfenzheng, out int FkID, out string Name)
        {
            DataTable dt = DbHelperSQL.Query("SELECT ID,Name FROM FkVisit WHERE Shenfenzheng=@sfz AND FkState='1' AND StartTime<=@now AND EndTime>=@now",
                new SqlParameter("@sfz", Shenfenzheng ?? ""), new SqlParameter("@now", DateTime.Now)).Tables[0];
            FkID = dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["ID"]) : 0;
            Name = dt.Rows.Count > 0 ? dt.Rows[0]["Name"].ToString() : "";
        }

        /// <summary>The name of the parent area of the device's area (Machines.Area = MachineArea.ID), "" when none.</summary>
        public static string GetAreaNameParent(string machine_sn)
        {
            object name = DbHelperSQL.GetSingle("SELECT p.AreaName FROM Machines m JOIN MachineArea a ON a.ID=m.Area JOIN MachineArea p ON p.ID=a.ParentID WHERE m.machine_sn=@sn",
                new SqlParameter("@sn", machine_sn ?? ""));
            return name == null ? "" : name.ToString();
        }

        /// <summary>
        /// The visit of this ID number at the time: its ID (0 when none), name, numbers, audit state,
        /// whether the visitor card was issued, the area name it is for and its state (1 valid).
        /// With no visit for the number but one for the name, FkState is "4" (身份证登记有误).
        /// </summary>
        public static void GetFkInfo_BS(DateTime dtAcc, string Name, string Shenfenzheng, string AreaName, out int FkID, out string FkName, out string Kaoqinhao,
            out string EmpID, out string AuditState, out bool IsAuth, out string FkAreaName, out string FkState)
        {
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 ID,Name,Kaoqinhao,EmpID,AuditState,IsAuth,AreaName,FkState FROM FkVisit WHERE Shenfenzheng=@sfz AND StartTime<=@at AND EndTime>=@at ORDER BY ID DESC",
                new SqlParameter("@sfz", Shenfenzheng ?? ""), new SqlParameter("@at", dtAcc)).Tables[0];
            DataRow dr = dt.Rows.Count > 0 ? dt.Rows[0] : null;
            FkID = dr == null ? 0 : Convert.ToInt32(dr["ID"]);
            FkName = dr == null ? Name : dr["Name"].ToString();
            Kaoqinhao = dr == null ? "" : dr["Kaoqinhao"].ToString();
            EmpID = dr == null ? "" : dr["EmpID"].ToString();
            AuditState = dr == null ? "" : dr["AuditState"].ToString();
            IsAuth = dr != null && Convert.ToBoolean(dr["IsAuth"]);
            FkAreaName = dr == null ? "" : dr["AreaName"].ToString();
            FkState = dr != null ? dr["FkState"].ToString()
                : DbHelperSQL.GetSingle("SELECT TOP 1 ID FROM FkVisit WHERE Name=@name AND StartTime<=@at AND EndTime>=@at", new SqlParameter("@name", Name ?? ""), new SqlParameter("@at", dtAcc)) != null ? "4" : "";
        }
    }
}
