/*
 * Looks up health-code records from a service whose base address comes from the HealthZTUrl app
 * setting. A lookup goes either by mobile number, or by name, ID card and mobile with a ten-minute
 * cache in front. Personal fields are Base64-encoded twice, and the authorization number is set
 * before the request object is serialized. GenHttpJson posts that JSON with nonce and auth
 * headers, and returns an error envelope instead of throwing. The envelope's jsondata string holds
 * the actual reply, which is parsed a second time; an empty jsondata becomes an error result with
 * code -99.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using System.Configuration;
using BLL.yfSI;
using LTP.Common;

namespace BLL.velvaRo
{
    /// <summary>
    /// 特殊医院对接
    /// </summary>
    public class E7ZTFJM
    {
        /// <summary>
        /// Read once, when the class is first used. A missing setting becomes an empty string,
        /// which leaves only the relative path as the request URL.
        /// </summary>
        public static string HealthZTUrl = ConfigurationManager.AppSettings["HealthZTUrl"] == null ? "" : ConfigurationManager.AppSettings["HealthZTUrl"];// 行程码对接

        /// <summary>
        /// These paths are appended to HealthZTUrl: this one for the mobile-number lookup, the next
        /// for the ID-card lookup.
        /// </summary>
        public static string strUrlCode = "/FJM/HealthQRCodeFJM.ashx";

        public static string strUrlSfz = "/FJM/HealthFJM.ashx";

        

        
        /// <summary>
        /// authNo is used three ways: set on each request object, sent as the authNo header, and
        /// used as the first part of GenPsd's hash input.
        /// </summary>
        private static string authNo = "YOUR_AUTH_NO";//授权码authNo
        //密匙
        private static string secretkey = "YOUR_SECRET_KEY";
        /// <summary>
        /// secretkey and ivkey are never sent directly; they appear only inside GenPsd's hashed
        /// value.
        /// </summary>
        private static string ivkey = "YOUR_IV_KEY";

   

        /// <summary>
        /// 行程码
        /// </summary>
        /// <param name="jkmQrCode"></param>
        /// <returns></returns>
        public static Model.yfCallback.JKM_FJM_Ret.Root PostQrCode(Model.yfCallback.JKM_FJM_QrCode jkmQrCode)
        {
            // Stays null until a result is built, which lets the catch tell whether a result
            // object already exists.
            Model.yfCallback.JKM_FJM_Ret.Root jkmRoot = null;
            try
            {
                //Base64算法加密
                string userMobile = Base64Encrypt(Base64Encrypt(jkmQrCode.userMobile));//手机号

                // The caller's object is changed in place. Afterwards its userMobile holds the
                // double-encoded value, e.g. "1" becomes "MQ==" and then "TVE9PQ==".
                jkmQrCode.userMobile = userMobile;
                jkmQrCode.authNo = authNo;
                string js = JsonConvert.SerializeObject(jkmQrCode);

                // Plain concatenation; the relative path already begins with a slash.
                string postURL = HealthZTUrl + strUrlCode;
                // GenHttpJson catches its own exceptions and returns an envelope with empty
                // jsondata and the exception text in error. The next branch turns that into code
                // -99.
                string result = GenHttpJson(js, postURL);

                JKM_FJM_Return jkmReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<JKM_FJM_Return>(result);

                // An empty jsondata marks failure, whether it comes from GenHttpJson's error
                // envelope or from the service. The envelope's error text is carried into Msg.
                if (jkmReturn.jsondata == "")
                {
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response.Error = new Model.yfCallback.JKM_FJM_Ret.Error();
                    jkmRoot.Response.Error.Code = -99;
                    jkmRoot.Response.Error.Msg = "请求异常:" + jkmReturn.error;
                }
                else
                {
                    //成功
                    Model.yfCallback.JKM_FJM_Ret.Response jkmResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.yfCallback.JKM_FJM_Ret.Response>(jkmReturn.jsondata);
                    // jsondata is itself a JSON string, so the reply is parsed twice: once for the
                    // envelope and once for this response body.
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response = jkmResponse;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a parse failure of the envelope or of jsondata, becomes
                // the same -99 error shape instead of propagating. The null check keeps a result
                // that was assigned before the exception.
                if (jkmRoot == null)
                {
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response.Error = new Model.yfCallback.JKM_FJM_Ret.Error();
                    jkmRoot.Response.Error.Code = -99;
                    jkmRoot.Response.Error.Msg = "请求异常:" + ex.Message;
                }
            }
            finally
            {

            }
            //先把结果传回去
            return jkmRoot;
        }


        /// <summary>
        /// 身份证带缓存
        /// </summary>
        /// <param name="jkmSfz"></param>
        /// <returns></returns>
        public static Model.yfCallback.JKM_FJM_Ret.Root PostSfzByCache(Model.yfCallback.JKM_FJM_SFZ jkmSfz)
        {
            // The key uses the plain ID card number, read before PostSfz encodes it. Repeated
            // lookups for one person within ten minutes therefore share one reply.
            string cacheKey = string.Format("E7ZTFJM_PostSfzByCache_{0}", jkmSfz.userIdCard);

            Model.yfCallback.JKM_FJM_Ret.Root jkmRoot = null;

            try
            {
                object cacheRoot = DataCache.GetCache(cacheKey);
                if (cacheRoot == null)
                {
                    //传入授权码
                    jkmSfz.authNo = authNo;

                    jkmRoot = PostSfz(jkmSfz);
                    // Only replies whose Response.Data.CheckFlag is non-null are cached. Anything
                    // else is fetched again on the next call.
                    if (jkmRoot != null && jkmRoot.Response != null && jkmRoot.Response.Data != null && jkmRoot.Response.Data.CheckFlag != null)
                    {
                        DataCache.SetCache(cacheKey, jkmRoot, DateTime.Now.AddMinutes(10), TimeSpan.Zero);
                    }
                }
                else
                {
                    // On a hit the cached Root instance itself is returned, so every caller within
                    // the window gets the same object.
                    jkmRoot = (Model.yfCallback.JKM_FJM_Ret.Root)cacheRoot;
                }
            }
            catch (Exception ex)
            {
            }

            // Exceptions in this method are swallowed, so null comes back if one occurs before
            // jkmRoot is set.
            return jkmRoot;
        }

        /// <summary>
        /// 身份证
        /// </summary>
        /// <param name="jkmSfz"></param>
        /// <returns></returns>
        private static Model.yfCallback.JKM_FJM_Ret.Root PostSfz(Model.yfCallback.JKM_FJM_SFZ jkmSfz)
        {
            Model.yfCallback.JKM_FJM_Ret.Root jkmRoot = null;
            try
            {
                //传入授权码
                jkmSfz.authNo = authNo;

                //Base64算法加密
                string userName = Base64Encrypt(Base64Encrypt(jkmSfz.userName));//姓名
                string userNo = Base64Encrypt(Base64Encrypt(jkmSfz.userIdCard));//身份证
                string userMobile = Base64Encrypt(Base64Encrypt(jkmSfz.userMobile));//手机号

                // Name, ID card and mobile are all written back double-encoded, so after this call
                // jkmSfz no longer holds the plain values.
                jkmSfz.userIdCard = userNo;
                jkmSfz.userName = userName;
                jkmSfz.userMobile = userMobile;
                string js = JsonConvert.SerializeObject(jkmSfz);

                // Same envelope handling as PostQrCode, sent to the ID-card path.
                string postURL = HealthZTUrl + strUrlSfz;
                string result = GenHttpJson(js, postURL);
                JKM_FJM_Return jkmReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<JKM_FJM_Return>(result);
                if (jkmReturn.jsondata == "")
                {
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response.Error = new Model.yfCallback.JKM_FJM_Ret.Error();
                    jkmRoot.Response.Error.Code = -99;
                    jkmRoot.Response.Error.Msg = "请求异常:" + jkmReturn.error;
                }
                else
                {
                    //成功
                    Model.yfCallback.JKM_FJM_Ret.Response jkmResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.yfCallback.JKM_FJM_Ret.Response>(jkmReturn.jsondata);
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response = jkmResponse;
                }

            }
            catch (Exception ex)
            {
                if (jkmRoot == null)
                {
                    jkmRoot = new Model.yfCallback.JKM_FJM_Ret.Root();
                    jkmRoot.Response.Error = new Model.yfCallback.JKM_FJM_Ret.Error();
                    jkmRoot.Response.Error.Code = -99;
                    jkmRoot.Response.Error.Msg = "请求异常:" + ex.Message;
                }
            }
            finally
            {

            }
            //先把结果传回去
            return jkmRoot;
        }

        #region 接收类

        /// <summary>
        /// Outer reply envelope. GenHttpJson's error text uses the same four fields, with code and
        /// healthcode given as quoted strings that Json.NET converts to int.
        /// </summary>
        public class JKM_FJM_Return
        {
            private int _code;
            private int _healthcode;
            private string _error;
            private string _jsondata;

            public int code
            {
                get { return _code; }
                set { _code = value; }
            }
            public int healthcode
            {
                get { return _healthcode; }
                set { _healthcode = value; }
            }
            public string error
            {
                get { return _error; }
                set { _error = value; }
            }
            public string jsondata
            {
                get { return _jsondata; }
                set { _jsondata = value; }
            }
        }
        #endregion

        /// <summary>
        /// base64编码
        /// </summary>
        /// <param name="targetValue"></param>
        /// <returns></returns>
        public static string Base64Encrypt(string targetValue)
        {
            // This is reversible encoding, not encryption: UTF-8 bytes become standard Base64, and
            // Base64Decrypt undoes it. A null input throws.
            byte[] bytes = Encoding.UTF8.GetBytes(targetValue);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// base64解码
        /// </summary>
        /// <param name="targetValue"></param>
        /// <returns></returns>
        public static string Base64Decrypt(string targetValue)
        {
            byte[] bytes;
            // Throws FormatException for input that is not valid Base64.
            bytes = Convert.FromBase64String(targetValue);
            return Encoding.UTF8.GetString(bytes);
        }

        private static string GenPsd()
        {
            // Joins the three values with '|' and hashes the result. All inputs are fixed, so
            // every call returns the same value.
            string psdBase = string.Format("{0}|{1}|{2}", authNo, secretkey, ivkey);
            return DBUtility.Util.GetMD5LowerCode(psdBase);

        }


        /// <summary>
        /// 发送HTTPJSON
        /// </summary>
        /// <param name="body"></param>
        /// <param name="postUrl"></param>
        public static string GenHttpJson(string body, string postUrl)
        {
            string result = string.Empty;
            HttpWebResponse response = null;

            try
            {
                // Both ServicePointManager settings are process-wide and are re-applied on every
                // call. They therefore also affect other HttpWebRequest-based calls in the
                // process.
                ServicePointManager.DefaultConnectionLimit = 50;

                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = WebRequest.Create(postUrl) as HttpWebRequest;

                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "POST";
                request.ContentType = "application/json";

                //nonce随机数
                string nonce = Guid.NewGuid().ToString();
                // The nonce is a new GUID per request, while psd is the same on every request.
                string psdCode = GenPsd();
                request.Headers.Add("x-tif-nonce", nonce);
                request.Headers.Add("psd", psdCode);
                request.Headers.Add("authNo", authNo);

                // Set from the UTF-8 byte count, because multi-byte characters make it larger than
                // body.Length. It must be set before the request stream is opened.
                request.ContentLength = bodyBytes.Length;
                Stream writer = request.GetRequestStream();
                writer.Write(bodyBytes, 0, bodyBytes.Length);
                writer.Close();

                // GetResponse throws WebException for non-success status codes. Those cases end in
                // the catch with the exception message rather than the service's body.
                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                result = sr.ReadToEnd();
                sr.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                if (response != null) response.Close();

                // Builds a reply in the service's envelope shape with empty jsondata, so callers
                // treat transport failures like service errors. Doubled braces are literal braces
                // in string.Format.
                result = string.Format("{{\"code\": \"98\",\"healthcode\": \"0\",\"error\": \"{0}\",\"jsondata\": \"\"}}", ex.Message);
            }

            return result;
        }
    }
}
