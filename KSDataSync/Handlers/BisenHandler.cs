/*
 * Receives the Bisen parking cloud's entry, exit and picture events, picks the tenant database
 * from the query code and hands the parsed body to one carInOutBefore object, chosen by the last
 * path segment. Each request gets a small JSON status back. Any exception, including an unknown
 * enterprise code thrown by TenantDb, becomes code 1 with the exception message and a log entry.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using BLL;
using Newtonsoft.Json;

namespace KSDataSync.Handlers
{
    /// <summary>
    /// Events of the Bisen parking cloud (比森): POST bisen/carInBefore, bisen/carOutBefore and
    /// bisen/carInOutBeforePic with a JSON body, ?code= the tenant's Enterprise code in modes 3
    /// and 4. Answers {"code":0|1,"msg":...}.
    /// </summary>
    public class BisenHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            // The body is read once, up front, so the same text can be written to the log on both
            // the debug path and the failure path.
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            int code = 0;
            string msg = "成功";
            try
            {
                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLogBis("比森", context.Request.Path + " " + body);
                BLL.WSBisen.carInOutBefore bll = new BLL.WSBisen.carInOutBefore(TenantDb(context.Request.QueryString["code"]));
                // Only the file-name part of the path selects the event, so any prefix before
                // carOutBefore still reaches the exit branch.
                switch (Path.GetFileName(context.Request.Path))
                {
                    case "carInBefore":
                        bll.Add(JsonConvert.DeserializeObject<Model.WSBisen.get_carInBefore>(body).data);
                        break;
                    case "carOutBefore":
                        bll.Add(JsonConvert.DeserializeObject<Model.WSBisen.get_carOutBefore>(body).data);
                        break;
                    case "carInOutBeforePic":
                        if (!bll.UpdateImage(JsonConvert.DeserializeObject<Model.WSBisen.get_carInOutBeforePic>(body))) { code = 1; msg = "未找到该记录"; }
                        break;
                    default:
                        code = 1; msg = "未知接口";
                        break;
                }
            }
            catch (Exception ex)
            {
                code = 1; msg = ex.Message;
                LogManage.WriteLogBis("比森", context.Request.Path + " " + body + " " + ex);
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(new { code, msg }));
        }

        /// <summary>The tenant database of the code (modes 3 and 4), else "" (the connection's).</summary>
        private static string TenantDb(string code)
        {
            // In modes other than 3 and 4 the Enterprise lookup is skipped entirely and the code
            // parameter is ignored.
            string site = DAL.cache.GetSiteAndAttendance();
            if (site != "3" && site != "4") return "";
            object db = DBUtility.DbHelperSQL.GetSingle("SELECT DBName FROM dbo.Enterprise WHERE Code=@Code", new SqlParameter("@Code", code ?? ""));
            if (db == null) throw new ArgumentException("未知企业：" + code);
            return db.ToString();
        }
    }
}
