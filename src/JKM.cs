/*
 * Client for a health-code service. GenJKMToken posts a minute-stamped MD5 signature as JSON to
 * the configured token endpoint through GenHttpJson. GenJKMByIDCard and GenJKMByQrStr each fetch a
 * new token first, then post a form field with that token to rootUrl + "/v1/jkm". A token status
 * other than 200, or a failed form post, is returned as a result with status -1 and a message
 * instead of an exception.
 */
using DBUtility;
using Model.JKM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace BLL
{
    public class JKM
    {
        /// <summary>
        /// Both endpoints come from appSettings when present and fall back to the built-in defaults
        /// otherwise.
        /// </summary>
        private static string rootUrl = ConfigurationManager.AppSettings["JKMRootUrl"] ?? "http://jkm-api.example";
        private  static string E7HRJKMUrl = ConfigurationManager.AppSettings["E7HRJKMUrl"] == null ? "http://hr-portal.example/Api/JKMToken.ashx" : ConfigurationManager.AppSettings["E7HRJKMUrl"];
        #region  基本函数
        /// <summary>
        /// 用Json的方式调
        /// </summary>
        /// <param name="paramData"></param>
        /// <returns></returns>
        public static string GenHttpJson(string paramData)
        {
            // Posts paramData to the token endpoint and returns the raw response body. Any failure
            // is replaced by a fixed JSON body with status -100 and an empty token, so callers can
            // still deserialize it as a token reply.
            string result = string.Empty;
            try
            {
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(paramData);
                HttpWebRequest myReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(E7HRJKMUrl));
                myReq.Method = "POST";
                myReq.ContentType = "application/json";
                // Uses the byte count, not the string length, because each non-ASCII character
                // takes several bytes in UTF-8.
                myReq.ContentLength = buf.Length;
                Stream stream = myReq.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse HttpWResp = (HttpWebResponse)myReq.GetResponse();
                StreamReader reader = new StreamReader(HttpWResp.GetResponseStream(), System.Text.Encoding.UTF8);
                result = reader.ReadToEnd();
                reader.Close();
                HttpWResp.Close();

            }
            catch (Exception er)
            {
                // The doubled braces are format escapes and become literal "{" and "}" in the
                // JSON.
                result = string.Format("{{\"msg\": \"请求异常\",\"token\": \"\",\"status\":-100}}");
            }
            return result;
        }
        /// <summary>
        /// 生成TOKEN
        /// MD5加密(AppID+时间戳)，按UTF-8编码加密
        /// </summary>
        /// <returns></returns>
        private static string GenDaltefenToken()
        {
            // Signs "AppID=...&timestamp=yyyy-MM-dd HH:mm" in local time. Because the timestamp
            // has minute resolution, the signature changes each minute and both ends must agree on
            // the clock.
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("AppID={0}", "YOUR_APP_ID");
            builder.AppendFormat("&timestamp={0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            string signsource = builder.ToString();
            return DBUtility.Util.GetMD5LowerCode(signsource);
        }
        #endregion

        #region  健康码算法
        /// <summary>
        /// 生成TOKEN
        /// </summary>
        /// <returns></returns>
        public static RetToken GenJKMToken()
        {
            var dto = new PostInfo();
            dto.daltefenToken = GenDaltefenToken();
            dto.method = JKMEnumMethod.GenJKMToken.ToString();
            string jsondto = JsonConvert.SerializeObject(dto);
            // No try here: a transport failure still returns the -100 JSON, but a body that is not
            // JSON makes DeserializeObject throw to the caller.
            string ret = GenHttpJson(jsondto);
            return JsonConvert.DeserializeObject<RetToken>(ret);
        }
        /// <summary>
        /// 根据身份证生成健康码
        /// </summary>
        /// <param name="idcard"></param>
        /// <returns></returns>
        public static RetIDCard GenJKMByIDCard(string idcard)
        {
            RetIDCard ret = null;
            var modelToken = GenJKMToken();
            // Only status 200 continues. The -100 fallback from GenHttpJson falls into the else
            // branch, and its message is carried into Msg.
            if (modelToken.status == 200)
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("idcard", idcard);
                Boolean IsSucc = false;
                string Message = "";
                string JsonDatas = "";
                string url = rootUrl + "/v1/jkm";
                // The helper reports through its ref arguments. JsonDatas is parsed only when
                // IsSucc is true, and Message is used otherwise.
                DBUtility.Util.PostFormAddAuthorization(url, dic, modelToken.token, ref IsSucc, ref Message, ref JsonDatas);
                if (IsSucc)
                {
                    ret = JsonConvert.DeserializeObject<RetIDCard>(JsonDatas);
                }
                else
                {
                    ret = new RetIDCard();
                    ret.Msg = Message;
                    ret.idcard = "";
                    ret.status = -1;
                    ret.success = false;
                }
            }
            else
            {
                ret = new RetIDCard();
                ret.status = -1;
                ret.Msg = "令牌校验失败:" + modelToken.Msg;
            }
            return ret;
        }

        /// <summary>
        /// 生成码
        /// </summary>
        /// <param name="qrstr"></param>
        /// <returns></returns>
        public static RetJKM GenJKMByQrStr(string qrstr)
        {
            RetJKM ret = null;
            // Same token-then-post flow as GenJKMByIDCard, sending the scanned string as "qrstr"
            // and parsing a RetJKM.
            var modelToken = GenJKMToken();
            if (modelToken.status == 200)
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("qrstr", qrstr);
                Boolean IsSucc = false;
                string Message = "";
                string JsonDatas = "";
                string url = rootUrl + "/v1/jkm";
                DBUtility.Util.PostFormAddAuthorization(url, dic, modelToken.token, ref IsSucc, ref Message, ref JsonDatas);
                if (IsSucc)
                {
                    ret = JsonConvert.DeserializeObject<RetJKM>(JsonDatas);
                }
                else
                {
                    ret = new RetJKM();
                    ret.Msg = Message;
                    ret.idcard = "";
                    ret.status = -1;
                    ret.success = false;
                }
            }
            else
            {
                ret = new RetJKM();
                ret.status = -1;
                ret.Msg = "令牌校验失败:" + modelToken.Msg;
            }
            return ret;
        }

        #endregion
    }
}
