/*
 * Sends person add, update, delete and query requests to a device's HTTP API at the given IP, with
 * one static method per operation. Each method first looks for a login token cached under
 * "AI_Token_" plus the serial number. On a miss it calls personlib.GetToken, which logs in and
 * caches a new token. With a token and no login error, the request object is serialized to JSON
 * and sent with that token. A 200 code yields the returned data, any other code copies the
 * device's msg into ersmsg, and any exception is rethrown as a TimeoutException.
 */
using BLL.BRINEZA;
using DBUtility;
using LTP.Common;
using Model.BRINEZA;
using Model.BRINEZA.Person;
using Newtonsoft.Json;
using System;

namespace BLL.BRINEZA
{
    /// <summary>
    /// Holds no state of its own; all token state lives in DataCache and is shared with personlib
    /// through the same key format.
    /// </summary>
    public class Person
    {
        //添加人员
        public static data AddPerson(int lib_id, Persons persons, string sn, string ip, ref string ersmsg)
        {
            try
            {
                string Token = "";
                // ermsg is filled only by GetToken on a cache miss, and it is copied to the
                // caller's ersmsg only when the request is skipped.
                string ermsg = "";
                // This empty object is returned when the device rejects the call or no token is
                // available. Callers get a non-null object either way and must check ersmsg to
                // tell failure from success.
                data d = new data();

                // The key depends on the device serial number, e.g. sn "A1" gives "AI_Token_A1".
                // personlib builds the same key, so a token fetched by either class is reused by
                // both.
                string CacheKey = "AI_Token_" + sn;
                object cacheToken = DataCache.GetCache(CacheKey);

                //如果没有缓存
                if (cacheToken == null)
                {
                    // On a miss GetToken logs in, stores the token in the cache and sets Token. If
                    // the device refuses the login, it sets ermsg instead.
                    personlib.GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                // The request is sent only when login produced a token and reported no error;
                // otherwise the login error becomes the result message.
                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    string url = "http://" + ip + Url.add(lib_id);


                    // The Persons object goes out as the JSON body of a POST, and the token is
                    // handed to Util.HttpRequest.
                    string result = Util.HttpRequest(url, JsonConvert.SerializeObject(persons), "POST", Token, "", null);

                    // A body that is not valid JSON throws here, and the catch below turns that
                    // into a TimeoutException.
                    Model.BRINEZA.Person.Root re = JsonConvert.DeserializeObject<Model.BRINEZA.Person.Root>(result);
                    if (re.code == 200)
                    {
                        return re.data;
                    }
                    else
                    {
                        // A non-200 code raises no exception: the device's message goes to ersmsg
                        // and the empty d is returned.
                        ersmsg = re.msg;
                    }
                }
                else
                {
                    ersmsg = ermsg;
                }

                return d;
            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                // Every failure, including network and JSON errors, surfaces as a TimeoutException
                // whose message wraps the original text. ersmsg is set first, and because it is a
                // ref parameter the caller still sees it.
                throw new TimeoutException(

               string.Format("添加人员异常:{0}", ex.Message)

               );
            }
        }

        //修改人员
        public static data UpdPerson(int lib_id, Model.BRINEZA.Person.UpdPerson persons, string sn, string ip, ref string ersmsg)
        {
            try
            {
                string Token = "";
                string ermsg = "";
                data d = new data();

                string CacheKey = "AI_Token_" + sn;
                object cacheToken = DataCache.GetCache(CacheKey);

                //如果没有缓存
                if (cacheToken == null)
                {
                    personlib.GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    string url = "http://" + ip + Url.upt(lib_id);


                    // Same token and error flow as AddPerson, except the body is sent with PUT to
                    // the update path for lib_id.
                    string result = Util.HttpRequest(url, JsonConvert.SerializeObject(persons), "PUT", Token, "", null);

                    Model.BRINEZA.Person.Root re = JsonConvert.DeserializeObject<Model.BRINEZA.Person.Root>(result);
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

                return d;
            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                throw new TimeoutException(

               string.Format("修改人员异常:{0}", ex.Message)

               );
            }
        }


        //删除人员
        public static void DelPerson(DelPer persons, string sn, string ip, ref string ersmsg)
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
                    personlib.GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    // The delete path takes no library id, so the persons to remove are described
                    // entirely by the DelPer body.
                    string url = "http://" + ip + Url.del;


                    string result = Util.HttpRequest(url, JsonConvert.SerializeObject(persons), "DELETE", Token, "", null);

                    Model.BRINEZA.Person.DelRoot re = JsonConvert.DeserializeObject<Model.BRINEZA.Person.DelRoot>(result);
                    // Only failures are reported. The method returns nothing, so an unchanged
                    // ersmsg is the only sign that the device accepted the delete.
                    if (re.code != 200)
                    {
                        ersmsg = re.msg;

                    }
                }
                else
                {
                    ersmsg = ermsg;
                }

            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                throw new TimeoutException(

               string.Format("删除人员异常:{0}", ex.Message)

               );
            }
        }

        //获取人员
        public static GetData GetPerson(int lib_id, GetPer persons, string sn, string ip, ref string ersmsg)
        {
            try
            {
                string Token = "";
                string ermsg = "";
                GetData d = new GetData();

                string CacheKey = "AI_Token_" + sn;
                object cacheToken = DataCache.GetCache(CacheKey);

                //如果没有缓存
                if (cacheToken == null)
                {
                    personlib.GetToken(CacheKey, ip, ref ermsg, ref Token);
                }
                else
                {
                    Token = cacheToken.ToString();
                }

                if (string.IsNullOrWhiteSpace(ermsg) && !string.IsNullOrWhiteSpace(Token))
                {
                    string url = "http://" + ip + Url.get(lib_id);//获取人员库已有人员接口

                    // The query object travels as the JSON body, so this lookup uses POST rather
                    // than GET.
                    string result = Util.HttpRequest(url, JsonConvert.SerializeObject(persons), "POST", Token, "", null);

                    Model.BRINEZA.Person.GetRoot re = JsonConvert.DeserializeObject<Model.BRINEZA.Person.GetRoot>(result);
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

                // On failure a new, empty GetData is returned, matching the other methods.
                return d;
            }
            catch (Exception ex)
            {
                ersmsg = ex.Message;
                throw new TimeoutException(

               string.Format("获取人员异常:{0}", ex.Message)

               );
            }
        }




    }
}
