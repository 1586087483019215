/*
 * Manages face libraries on a device's HTTP API and supplies the login that every request in this
 * namespace depends on. GetToken logs in as admin and caches the returned token under the caller's
 * key, with an expiry of now plus the lifetime the device reports. GetPerLib and AddPerLib, like
 * the Person methods, read that cache first and call GetToken only on a miss. Failures are
 * reported through a ref error string, and exceptions are rethrown as TimeoutException. LogRoot
 * and LogData map the login reply.
 */
using Model.BRINEZA.Personlib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using DBUtility;
using LTP.Common;

namespace BLL.BRINEZA
{
    public class personlib
    {
        //获取人脸库列表
        public static List<Gdata> GetPerLib(string sn, string ip, ref string ersmsg)
        {
            try
            {
                string Token = "";
                string ermsg = "";
                // Returned empty rather than null when the device refuses the request or no token
                // exists.
                List<Model.BRINEZA.Personlib.Gdata> res = new List<Model.BRINEZA.Personlib.Gdata>();

                string CacheKey = "AI_Token_" + sn;
                object cacheToken = DataCache.GetCache(CacheKey);

                //如果没有缓存
                if (cacheToken == null)
                {
                    GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    // Sent as a GET carrying only the token; there is no request body.
                    string url = "http://" + ip + Url.get;
                    string result = Util.DoGet(url, Token, "UTF-8");
                    GRoot re = JsonConvert.DeserializeObject<GRoot>(result);
                    if (re.code == 200)
                    {
                        return re.data;
                    }
                    else
                    {
                        ersmsg = re.msg;
                    }
                }
                else
                {
                    ersmsg = ermsg;
                }
                return res;
            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                throw new TimeoutException(

               string.Format("获取人脸库异常:{0}", ex.Message)

               );
            }
        }

        //添加人脸库
        public static string AddPerLib(string sn, string ip, ACdate obj, ref string ersmsg)
        {
            try
            {
                string Token = "";
                string ermsg = "";
                string CacheKey = "AI_Token_" + sn;
                object cacheToken = DataCache.GetCache(CacheKey);

                //如果没有缓存
                if (cacheToken == null)
                {
                    GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    string url = "http://" + ip + Url.add;

                    string result = Util.HttpRequest(url, JsonConvert.SerializeObject(obj), "POST", Token, "", null);

                    ARoot re = JsonConvert.DeserializeObject<ARoot>(result);
                    if (re.code == 200)
                    {
                        // Only the new library's id is kept, converted to a string. On failure
                        // string.Empty is returned, so callers can test the result alongside
                        // ersmsg.
                        return re.data.lib_id.ToString();
                    }
                    else
                    {
                        ersmsg = re.msg;
                    }
                }
                else
                {
                    ersmsg = ermsg;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                throw new TimeoutException(

               string.Format("添加的人脸库异常:{0}", ex.Message)

               );
            }


        }

        //获取登录token
        public static void GetToken(string CacheKey, string ip, ref string ermsg, ref string Token)
        {
            try
            {
                // Login uses a fixed path and the fixed admin account. The password is passed
                // through Util.GetMD5LowerCode and then concatenated into the JSON text.
                string url = "http://" + ip + "/api/v1/user/login";
                string pwd = Util.GetMD5LowerCode("YOUR_DEVICE_PASSWORD");
                string para = "{\"name\":\"admin\",\"pwd\":\"" + pwd + "\"}";

                string result = Util.HttpRequest(url, para, "POST", "", "", null);
                LogRoot re = JsonConvert.DeserializeObject<LogRoot>(result);
                if (re.code == 200)
                {
                    Token = re.data.token;
                    // The cache expiry is now plus re.data.expires seconds, e.g. 3600 gives one
                    // hour from now, so later calls reuse this token until then.
                    DataCache.SetCache(CacheKey, Token, DateTime.Now.AddSeconds(re.data.expires), TimeSpan.Zero);

                }
                else
                {
                    // On a refused login Token keeps the value passed in, so callers detect the
                    // failure through ermsg.
                    ermsg = re.msg;
                }
            }
            catch (Exception ex)
            {
                ermsg = ex.Message;
                // The message names the cache key, not the IP, while ermsg keeps the exception
                // text. Callers catch this exception and wrap it again in their own message.
                throw new TimeoutException(

               string.Format("登录{0}的设备异常", CacheKey)

               );
            }

        }
    }

    public class LoginC
    {
        public string name { set; get; }
        public string pwd { set; get; }
    }
    /// <summary>
    /// Login reply: code 200 means success, and data then carries the token plus its lifetime in
    /// seconds.
    /// </summary>
    public class LogRoot
    {
        public int code { set; get; }
        public LogData data { set; get; }
        public string msg { set; get; }
    }
    public class LogData
    {
        public string token { set; get; }
        public int role { set; get; }
        public int expires { set; get; }
    }
}
