/*
 * Serves canteen payment terminals. Each POST is parsed as JSON and the terminal is looked up by
 * serialno; its canteen device record is loaded into the cache entry when missing. The api field
 * then picks the Infoquery or cyBill call that builds the reply string, which is written back
 * unchanged.
 */
using System.IO;
using System.Text;
using System.Web;
using BLL.ObmebexCy;
using Model.ObmebexCy.DevBack;
using Newtonsoft.Json.Linq;

namespace KSDataSync.Handlers
{
    /// <summary>
    /// 食堂消费机: each POST is one JSON request of a terminal ("serialno" names it); the reply of
    /// its "api" (infoquery, posonline, rechargeonline, getmoneyonline, recordquery, sumonline,
    /// heartbeat) is returned as JSON.
    /// </summary>
    public class ObmebexCyHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            JObject req = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
            Model.LTPCache mac = DAL.cache.GetCache((string)req["serialno"]);
            // The device record is loaded only when the cache entry lacks it; if smCyDEVICE is
            // still null afterwards, the default "not registered" reply stands.
            if (mac != null && mac.smCyDEVICE == null) new DAL.ObmebexCy.cyDEVICE(mac.DBName).SetCache(mac);
            string reply = "{\"result_code\":\"1\",\"result_msg\":\"设备未登记\"}";
            if (mac != null && mac.smCyDEVICE != null)
            {
                string api = (string)req["api"];
                // A heartbeat is converted to its own heartbeat model in its case instead. An api
                // value missing from the switch leaves the "not registered" reply in place.
                DevCallBack_Infoquery obj = api == "heartbeat" ? null : req.ToObject<DevCallBack_Infoquery>();
                switch (api)
                {
                    case "infoquery": reply = Infoquery.InfoqueryCal(obj, mac); break;
                    case "posonline": reply = Infoquery.PosonlineCal(obj, mac); break;
                    case "rechargeonline": reply = Infoquery.RechargeonlineCal(obj, mac); break;
                    case "getmoneyonline": reply = Infoquery.GetmoneyonlineCal(obj, mac); break;
                    case "recordquery": reply = Infoquery.RecordqueryCal(obj, mac); break;
                    case "sumonline": reply = Infoquery.SumonlineCal(obj, mac); break;
                    case "heartbeat": reply = cyBill.onlineCard(req.ToObject<Model.ObmebexCy.heartbeat>(), mac); break;
                }
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(reply);
        }
    }
}
