using System.IO;
using System.Text;
using System.Web;
using BLL.FaceLock;
using Newtonsoft.Json;

namespace KSDataSync.Handlers
{
    /// <summary>
    /// 人脸锁推送: the lock cloud POSTs each message of a lock ({msgType, msgid, deviceCode,
    /// createTime, content}); it is stored by Locks.BackMachine. Reply {result, msg}.
    /// </summary>
    public class FaceLockHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string json = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string msg = new Locks().BackMachine(JsonConvert.DeserializeObject<Model.FaceLock.MachineBack>(json), json);
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(new { result = msg == "", msg }));
        }
    }
}
