using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using LTP.Common;

namespace DAL
{
    public static partial class cache
    {
        /// <summary>
        /// 人员缓存 "{DBName}|{Kaoqinhao}": the cached person, else val, else the valid employee of
        /// that database (null when none); kept 5 minutes.
        /// </summary>
        public static Model.Ralsatia.BasePersons GetCacheEmp(string key, Model.Ralsatia.BasePersons val)
        {
            string flag = "RalsatiaGetCacheEmp_" + key;
            Model.Ralsatia.BasePersons person = DataCache.GetCache(flag) as Model.Ralsatia.BasePersons ?? val;
            if (person == null)
            {
                string[] k = key.Split(new[] { '|' }, 2);
                DataTable dt = DbHelperSQL.Query("SELECT TOP 1 e.Kaoqinhao,e.Name,e.cardnumber,e.Shenfenzheng,p.PhotoPath FROM " + DBPrefix(k[0]) + "EmpInfo e LEFT JOIN "
                    + DBPrefix(k[0]) + "RsEmpPhoto p ON p.EmpID=e.EmpId WHERE e.Kaoqinhao=@k AND e.Status=1 ORDER BY p.ID DESC", new SqlParameter("@k", k[1])).Tables[0];
                if (dt.Rows.Count == 0) return null;
                DataRow dr = dt.Rows[0];
                string photo = dr["PhotoPath"].ToString();
                person = new Model.Ralsatia.BasePersons { PersonID = dr["Kaoqinhao"].ToString(), PersonName = dr["Name"].ToString(), CardNo = dr["cardnumber"].ToString(),
                    IdCard = dr["Shenfenzheng"].ToString(), PersonPhoto = photo == "" ? "" : Util.BSUrl + "/" + photo.TrimStart('/') };
            }
            DataCache.SetCache(flag, person, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
            return person;
        }

        /// <summary>
        /// 设备人员状态 (1 设备上没有, 2 已存在) of a person on a terminal; keeps status when it is
        /// above 0 and returns the stored one (0 when none). Kept one day.
        /// </summary>
        public static int GetCacheEmpStatus(string deviceId, string personId, int status)
        {
            string flag = string.Format("RalsatiaGetCacheEmpStatus_{0}|{1}", deviceId, personId);
            if (status > 0) DataCache.SetCache(flag, status, DateTime.Now.AddDays(1), TimeSpan.Zero);
            return DataCache.GetCache(flag) as int? ?? 0;
        }

        /// <summary>
        /// 指令人员: the person ID of command reqId sent to the terminal; stores val when it is
        /// given ("" when none). Kept one day.
        /// </summary>
        public static string GetCacheEmpComid(string deviceId, int reqId, string val)
        {
            string flag = string.Format("RalsatiaGetCacheEmpComid_{0}|{1}", deviceId, reqId);
            if (!string.IsNullOrWhiteSpace(val)) DataCache.SetCache(flag, val, DateTime.Now.AddDays(1), TimeSpan.Zero);
            return DataCache.GetCache(flag) as string ?? "";
        }
    }
}
