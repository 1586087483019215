using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using DBUtility;

namespace BLL.Tests
{
    /// <summary>
    /// The databases the tests use, made from db/*.sql on the server of the program's
    /// connection string: the main database (with the tenant tables, for the single-database
    /// modes) and the example tenant E1001 with its Enterprise row and vv_machines.
    /// </summary>
    public static class TestDb
    {
        public const string Tenant = "E1001";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static bool made;

        public static void Ensure()
        {
            lock (typeof(TestDb))
            {
                if (made) return;
                // Mono, outside a hosted domain: the first use of HttpRuntime (DataCache) swaps in the ASP.NET
                // configuration system, which loses this domain's settings; keep the one that reads them.
                var cs = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                object client = cs.GetValue(null);
                System.Web.HttpRuntime.Cache.Remove("");
                cs.SetValue(null, client);
                string main = new SqlConnectionStringBuilder(DbHelperSQL.connectionString).InitialCatalog;
                Run(main, "db/main.sql");
                Run(main, "db/tenant.sql");
                Run(main, "db/example.sql");
                Run(Tenant, "db/tenant.sql");
                Run(main, "db/vv_machines.sql");
                made = true;
            }
        }

        private static void Run(string db, string script)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(DbHelperSQL.connectionString) { InitialCatalog = db };
            using (SqlConnection c = new SqlConnection(b.ConnectionString))
            {
                c.Open();
                foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(Root, script)), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    if (batch.Trim().Length > 0) new SqlCommand(batch, c).ExecuteNonQuery();
                }
            }
        }

        public static DataTable Rows(string sql, params SqlParameter[] p)
        {
            return DbHelperSQL.Query(sql, p).Tables[0];
        }

        /// <summary>A device of the tenant, inserted into its Machines table.</summary>
        public static Model.LTPCache Device(string sn, string db = Tenant, int inout = 0, string devTypeUse = "0")
        {
            Ensure();
            string prefix = db == "" ? "" : "[" + db + "].dbo.";
            int id = Convert.ToInt32(DbHelperSQL.GetSingle("INSERT INTO " + prefix + "Machines(machine_sn,Area,devType,devTypeUse,inout) VALUES(@sn,'1',0,@use,@inout); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@sn", sn), new SqlParameter("@use", devTypeUse), new SqlParameter("@inout", inout)));
            return new Model.LTPCache { ID = id, machine_sn = sn, DBName = db, DBNameStr = db == "" ? null : prefix, DeptID = 1, Area = "1", inout = inout, devTypeUse = devTypeUse, CustomCode = db == "" ? null : "C1001" };
        }

        /// <summary>An employee of the database; returns its EmpId.</summary>
        public static int Employee(string db, string kaoqinhao, string name, string card = "", string idNumber = "", int fk = 0, string m15 = null, string m6 = null, string m7 = null, string m8 = null, string m9 = null)
        {
            Ensure();
            string prefix = db == "" ? "" : "[" + db + "].dbo.";
            return Convert.ToInt32(DbHelperSQL.GetSingle("INSERT INTO " + prefix + "EmpInfo(DeptID,Gonghao,Kaoqinhao,Name,cardnumber,Shenfenzheng,Status,FK,M15,M6,M7,M8,M9) VALUES(1,@k,@k,@n,@c,@i,1,@fk,@m15,@m6,@m7,@m8,@m9); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@k", kaoqinhao), new SqlParameter("@n", name), new SqlParameter("@c", card), new SqlParameter("@i", idNumber), new SqlParameter("@fk", fk),
                new SqlParameter("@m15", (object)m15 ?? DBNull.Value), new SqlParameter("@m6", (object)m6 ?? DBNull.Value), new SqlParameter("@m7", (object)m7 ?? DBNull.Value),
                new SqlParameter("@m8", (object)m8 ?? DBNull.Value), new SqlParameter("@m9", (object)m9 ?? DBNull.Value)));
        }

        /// <summary>A small JPEG picture as base64.</summary>
        public static string Jpeg()
        {
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(8, 8))
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
