/*
 * Answers JDD queries from the shared DataCache keyed by ID number, and on a miss posts the
 * serialized request through SM4 with the configured key and deserializes the reply.
 */
using System;
using System.Configuration;
using LTP.Common;
using Model.velvaRo;
using Newtonsoft.Json;

namespace BLL.velvaRo
{
    /// <summary>
    /// JDD 健康码与核酸 (SM4) at HealthJDDUrl. flag tells whether a reply came back; answers with
    /// code 99 are cached 10 minutes per ID number unless refresh is set.
    /// </summary>
    public class E7SM4JDD
    {
        public static string HealthJDDUrl = ConfigurationManager.AppSettings["HealthJDDUrl"] ?? "";

        private static string sm4Key = ConfigurationManager.AppSettings["HealthJDDKey"] ?? "";

        public void SM4ExecuteByCache(JKM_JDD jkmJdd, bool refresh, out bool flag, out string msg, out JKM_JDD_Ret ret)
        {
            string cacheKey = string.Format("E7SM4JDD_SM4ExecuteByCache_{0}", jkmJdd.idNumber);
            // With refresh set the cache is skipped, but a code 99 reply from the call still
            // replaces the cached entry.
            ret = refresh ? null : DataCache.GetCache(cacheKey) as JKM_JDD_Ret;
            msg = "";
            if (ret == null)
            {
                try
                {
                    // An exception from posting or parsing leaves ret null, so flag ends false and
                    // msg holds the error text.
                    ret = JsonConvert.DeserializeObject<JKM_JDD_Ret>(SM4.Post(HealthJDDUrl, sm4Key, JsonConvert.SerializeObject(jkmJdd)));
                    if (ret != null && ret.code == 99)
                    {
                        DataCache.SetCache(cacheKey, ret, DateTime.Now.AddMinutes(10), TimeSpan.Zero);
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
            }
            // flag can also be false with msg empty when the reply parses to null.
            flag = ret != null;
        }
    }
}
