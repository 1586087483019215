using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 缓存与配置: the mode and database names, and the device and employee look-ups.
    /// </summary>
    public static partial class cache
    {
        /// <summary>1 工地, 2 独立, 3 单企业, 4 集团 (one database per tenant)</summary>
        public static string GetSiteAndAttendance()
        {
            return ConfigurationManager.AppSettings["SiteAndAttendance"] ?? "";
        }

        /// <summary>The connection's own database (modes 1 and 2).</summary>
        public static string GetDBName()
        {
            return new SqlConnectionStringBuilder(DbHelperSQL.connectionString).InitialCatalog;
        }

        /// <summary>"[db].dbo." for a tenant database, "" for the connection's database.</summary>
        internal static string DBPrefix(string dbName)
        {
            return string.IsNullOrEmpty(dbName) ? "" : "[" + dbName.Replace("]", "]]") + "].dbo.";
        }
    
        /// <summary>
        /// 工地人员: the site's valid employee with this attendance number (outputs kept when none).
        /// </summary>
        public static void GetGongDiEmp(int DeptID, string Kaoqinhao, ref int EmpId, ref string Shenfenzheng, ref string Name)
        {
            DataRow dr = GongDiEmpRow(DeptID, "Kaoqinhao", Kaoqinhao);
            if (dr != null)
            {
                EmpId = Convert.ToInt32(dr["EmpId"]);
                Shenfenzheng = dr["Shenfenzheng"].ToString();
                Name = dr["Name"].ToString();
            }
        }

        /// <summary>
        /// 工地人员 by name: the site's one valid employee so named, with ID number and attendance number.
        /// </summary>
        public static void GetGongDiEmpByName(int DeptID, string Name, ref int EmpId, ref string Shenfenzheng, ref string Kaoqinhao)
        {
            DataRow dr = GongDiEmpRow(DeptID, "Name", Name);
            if (dr != null)
            {
                EmpId = Convert.ToInt32(dr["EmpId"]);
                Shenfenzheng = dr["Shenfenzheng"].ToString();
                Kaoqinhao = dr["Kaoqinhao"].ToString();
            }
        }
    }
}
