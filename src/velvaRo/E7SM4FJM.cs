/*
 * Asks the Fujian health-code service by ID card or by QR content. The private Post serializes the
 * request, sends it through SM4.Post to HealthFJMUrl plus a path, and deserializes the decrypted
 * reply into a new Root. Exceptions from sending or parsing are caught there and become
 * Response.Error, so callers read Data or Error instead of catching. PostSfzByCache puts DataCache
 * in front of that call.
 */
using System;
using System.Configuration;
using LTP.Common;
using Model.yfCallback;
using Newtonsoft.Json;

namespace BLL.velvaRo
{
    /// <summary>
    /// 福建健康码 (SM4): by ID card (answers cached 10 minutes) or by QR code, at HealthFJMUrl.
    /// Failures come back as Response.Error with Code -99, as in E7ZTFJM.
    /// </summary>
    public class E7SM4FJM
    {
        public static string HealthFJMUrl = ConfigurationManager.AppSettings["HealthFJMUrl"] ?? "";

        private static string sm4Key = ConfigurationManager.AppSettings["HealthFJMKey"] ?? "";

        public static JKM_FJM_Ret.Root PostSfzByCache(JKM_FJM_SFZ jkmSfz)
        {
            // The key depends only on the ID number, so a later call with a different name, mobile
            // or temperature gets the cached reply.
            string cacheKey = string.Format("E7SM4FJM_PostSfzByCache_{0}", jkmSfz.userIdCard);
            JKM_FJM_Ret.Root jkmRoot = DataCache.GetCache(cacheKey) as JKM_FJM_Ret.Root;
            if (jkmRoot == null)
            {
                jkmRoot = Post("/HealthFJM", jkmSfz);
                // Replies without a CheckFlag, such as Post's -99 error, are not cached, so the
                // next call asks again.
                if (jkmRoot.Response.Data != null && jkmRoot.Response.Data.CheckFlag != null)
                {
                    DataCache.SetCache(cacheKey, jkmRoot, DateTime.Now.AddMinutes(10), TimeSpan.Zero);
                }
            }
            return jkmRoot;
        }

        public static JKM_FJM_Ret.Root PostQrCode(JKM_FJM_QrCode jkmQrCode)
        {
            return Post("/HealthQRCodeFJM", jkmQrCode);
        }

        private static JKM_FJM_Ret.Root Post(string path, object request)
        {
            JKM_FJM_Ret.Root jkmRoot = new JKM_FJM_Ret.Root();
            try
            {
                jkmRoot.Response = JsonConvert.DeserializeObject<JKM_FJM_Ret.Response>(SM4.Post(HealthFJMUrl + path, sm4Key, JsonConvert.SerializeObject(request))) ?? new JKM_FJM_Ret.Response();
            }
            catch (Exception ex)
            {
                jkmRoot.Response.Error = new JKM_FJM_Ret.Error { Code = -99, Msg = "请求异常:" + ex.Message };
            }
            return jkmRoot;
        }
    }
}
