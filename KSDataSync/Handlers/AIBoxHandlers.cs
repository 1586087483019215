using System.IO;
using System.Text;
using System.Web;
using BLL.BRINEZA;
using Newtonsoft.Json.Linq;

namespace KSDataSync.Handlers
{
    /// <summary>
    /// AI盒子 pushes: each POST is one JSON push of the box whose serial is the "sn" of the
    /// address the box is given (…/AIYS.ashx?sn=BOX1); the box (devType 113) is found in the AI
    /// box registry and the push goes to its family's method, its snapshots under BSPath.
    /// </summary>
    public abstract class AIBoxHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        protected abstract void Push(JObject push, Model.LTPCache box, string rootPath);

        public void ProcessRequest(HttpContext context)
        {
            Model.LTPCache box = AIAlarm.GetCache(context.Request.QueryString["sn"]);
            context.Response.ContentType = "application/json";
            if (box == null)
            {
                context.Response.Write("{\"code\":404,\"msg\":\"设备未登记\"}");
                return;
            }
            Push(JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd()), box, DBUtility.Util.BSPath);
            context.Response.Write("{\"code\":200,\"msg\":\"OK\"}");
        }
    }

    /// <summary>AI.YS box: alarm events.</summary>
    public class AIYSHandler : AIBoxHandler
    {
        protected override void Push(JObject push, Model.LTPCache box, string rootPath)
        {
            AIAlarm.Add(push.ToObject<Model.YSAI.ClassItemEventRptInfo.AramEvertInfo.Root>(), box, rootPath);
        }
    }

    /// <summary>爱博 (BRINEZA) box: behaviour alarms, and face alarms (AlarmType 11 to 13).</summary>
    public class BrinezaHandler : AIBoxHandler
    {
        protected override void Push(JObject push, Model.LTPCache box, string rootPath)
        {
            int type = (int)push["AlarmType"];
            if (type >= 11 && type <= 13) FaceReuest.Adds(push.ToObject<Model.BRINEZA.FaceResults>(), box, rootPath);
            else FaceReuest.Add(push.ToObject<Model.BRINEZA.BehaviorResults>(), box, rootPath);
        }
    }

    /// <summary>旷视 (MegVii) AI box: alarms (with alert_events, one record each) and face records.</summary>
    public class MegViiAIHandler : AIBoxHandler
    {
        protected override void Push(JObject push, Model.LTPCache box, string rootPath)
        {
            if (push["alert_events"] == null)
            {
                FaceReuest.AddFaceMegVii(push.ToObject<Model.MegVii.FaceData.Root>(), box, rootPath);
                return;
            }
            Model.MegVii.AIData.Root alarm = push.ToObject<Model.MegVii.AIData.Root>();
            foreach (Model.MegVii.AIData.Alert_eventsItem e in alarm.alert_events) FaceReuest.AddMegVii(alarm, e, box, rootPath);
        }
    }
}
