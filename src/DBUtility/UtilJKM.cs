using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>
        /// Form POST with an Authorization header; IsSucc and the reply, or the error in Message.
        /// </summary>
        public static void PostFormAddAuthorization(string url, Dictionary<string, string> dic, string token, ref bool IsSucc, ref string Message, ref string JsonDatas)
        {
            try
            {
                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.Authorization] = token;
                    NameValueCollection form = new NameValueCollection();
                    foreach (KeyValuePair<string, string> kv in dic) form.Add(kv.Key, kv.Value);
                    JsonDatas = Encoding.UTF8.GetString(wc.UploadValues(url, form));
                    IsSucc = true;
                }
            }
            catch (Exception ex)
            {
                IsSucc = false;
                Message = ex.Message;
            }
        }

        /// <summary>Replaces length characters from start (0-based) with ch each, e.g. masking an ID number.</summary>
        public static string ReplaceWithSpecialChar(string value, int start, int length, string ch)
        {
            return value.Substring(0, start) + string.Concat(Enumerable.Repeat(ch, length)) + value.Substring(start + length);
        }
    }
}
