/*
 * Looks up a site's valid employee (Status=1) by attendance number or ID number in the
 * connection's own EmpInfo table and hands its fields back as out parameters. Every lookup goes
 * through GongDiEmpRow, which cache.cs also uses. When no single row matches, EmpId is 0 and each
 * text is "". The shorter ID-number overload calls the longer one and drops SJCS and MobileNo.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    public static partial class cache
    {
        /// <summary>工地人员 with the epidemic-report flag SJCS ("1" 已上报) and MobileNo (ShoujiHaoma); 0 and "" when none.</summary>
        public static void GetGongDiEmp(int DeptID, string Kaoqinhao, out int EmpId, out string Shenfenzheng, out string Name, out string SJCS, out string MobileNo)
        {
            DataRow dr = GongDiEmpRow(DeptID, "Kaoqinhao", Kaoqinhao);
            EmpId = dr == null ? 0 : Convert.ToInt32(dr["EmpId"]);
            Shenfenzheng = GongDiCol(dr, "Shenfenzheng");
            Name = GongDiCol(dr, "Name");
            SJCS = GongDiCol(dr, "SJCS");
            MobileNo = GongDiCol(dr, "MobileNo");
        }

        /// <summary>工地人员 by ID number: EmpId, Gonghao, Kaoqinhao and Name; 0 and "" when none.</summary>
        public static void GetGongDiEmpByShenFenzheng(int DeptID, string Shenfenzheng, out int EmpId, out string Gonghao, out string Kaoqinhao, out string Name)
        {
            GetGongDiEmpByShenFenzheng(DeptID, Shenfenzheng, out EmpId, out Gonghao, out Kaoqinhao, out Name, out string SJCS, out string MobileNo);
        }

        public static void GetGongDiEmpByShenFenzheng(int DeptID, string Shenfenzheng, out int EmpId, out string Gonghao, out string Kaoqinhao, out string Name, out string SJCS, out string MobileNo)
        {
            DataRow dr = GongDiEmpRow(DeptID, "Shenfenzheng", Shenfenzheng);
            EmpId = dr == null ? 0 : Convert.ToInt32(dr["EmpId"]);
            Gonghao = GongDiCol(dr, "Gonghao");
            Kaoqinhao = GongDiCol(dr, "Kaoqinhao");
            Name = GongDiCol(dr, "Name");
            SJCS = GongDiCol(dr, "SJCS");
            MobileNo = GongDiCol(dr, "MobileNo");
        }

        /// <summary>The site's one valid employee whose column (Kaoqinhao, Shenfenzheng or Name) has this value.</summary>
        private static DataRow GongDiEmpRow(int DeptID, string column, string value)
        {
            // With no database prefix the query reads the connection's database; ShoujiHaoma is
            // aliased so GongDiCol can read it as MobileNo.
            DataTable dt = DbHelperSQL.Query("SELECT EmpId,Gonghao,Kaoqinhao,Shenfenzheng,Name,SJCS,ShoujiHaoma AS MobileNo FROM EmpInfo WHERE DeptID=@DeptID AND " + column + "=@v AND Status=1",
                new SqlParameter("@DeptID", DeptID), new SqlParameter("@v", value ?? "")).Tables[0];
            // Only a unique match counts: two valid employees at one site with the same name give
            // null, so GetGongDiEmpByName then leaves its ref values unchanged.
            return dt.Rows.Count == 1 ? dt.Rows[0] : null;
        }

        private static string GongDiCol(DataRow dr, string column)
        {
            // A NULL column also yields "", since DBNull converts to an empty string.
            return dr == null ? "" : dr[column].ToString();
        }
    }
}
