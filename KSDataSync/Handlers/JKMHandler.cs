/*
 * Answers a health-code terminal callback. It finds the registered device by sn and reads the
 * check, health service, mode and addEmp options from the query string, falling back to settings.
 * It then deserializes the body into the shape that check expects and lets the matching JKMTools
 * method fill an EventBackInfoJKM, which goes back as JSON. An unregistered device gets a red "not
 * registered" result, and its body is never parsed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;
using BLL.velvaRo;
using Model;
using Model.velvaRo;
using Newtonsoft.Json;

namespace KSDataSync.Handlers
{
    /// <summary>
    /// 健康码终端回调 (callbackHealthFJM.ashx): a face / ID-card / QR terminal posts its event
    /// (BackInfo, or BackInfoYf for the QR checks) to ?sn=..&amp;check=..&amp;jkm=..&amp;mode=..; the device
    /// is looked up, the JKMTools check named by check (default ValidFace) runs with the health
    /// service jkm (ZT, FJM or JJD; default the JKMType setting) and interType mode (default the
    /// SiteAndAttendance setting), and its EventBackInfoJKM goes back as JSON.
    /// </summary>
    public class JKMHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            LTPCache mac = DAL.cache.GetCache(context.Request.QueryString["sn"]);
            string check = context.Request.QueryString["check"] ?? "ValidFace";
            // The fallback order is the query string, then the JKMType setting, then FJM.
            // Enum.Parse throws for a name that matches no JKMType member.
            JKMType jkm = (JKMType)Enum.Parse(typeof(JKMType), context.Request.QueryString["jkm"] ?? ConfigurationManager.AppSettings["JKMType"] ?? "FJM");
            // mode falls back to the site/attendance setting; a value that is not a whole number
            // makes int.Parse throw before any check runs.
            int mode = int.Parse(context.Request.QueryString["mode"] ?? DAL.cache.GetSiteAndAttendance());
            bool addEmp = context.Request.QueryString["addEmp"] == "1";
            string photoPath = DBUtility.Util.HRServerPhotoPath;
            EventBackInfoJKM ret = new EventBackInfoJKM();
            if (mac == null)
            {
                ret.displayModColor = EnumColor.red.ToString();
                ret.ttsModContent = ret.displayModContent = "设备未登记";
            }
            else if (check == "ValidQRCode" || check == "ValidQRCode_New")
            {
                // The two QR checks read the body as BackInfoYf. ValidQRCode_New takes no
                // health-service argument, so jkm matters only to ValidQRCode here.
                BackInfoYf yf = JsonConvert.DeserializeObject<BackInfoYf>(body);
                if (check == "ValidQRCode") JKMTools.ValidQRCode(mac, jkm, mode, photoPath, yf, ref ret);
                else JKMTools.ValidQRCode_New(mac, mode, photoPath, yf, ref ret);
            }
            else
            {
                BackInfo info = JsonConvert.DeserializeObject<BackInfo>(body);
                // Any check name not listed, including the default when none is given, runs
                // ValidFace. Only ValidFace and ValidFace_New receive addEmp, and only the two
                // FKHL variants also get the raw body text.
                switch (check)
                {
                    case "ValidFace_New": JKMTools.ValidFace_New(mac, mode, photoPath, info, addEmp, ref ret); break;
                    case "ValidFaceFK": JKMTools.ValidFaceFK(mac, jkm, mode, photoPath, info, info.@event, ref ret); break;
                    case "ValidFaceFK_New": JKMTools.ValidFaceFK_New(mac, mode, photoPath, info, info.@event, ref ret); break;
                    case "ValidFaceFKHL": JKMTools.ValidFaceFKHL(mac, jkm, mode, photoPath, info, info.@event, body, ref ret); break;
                    case "ValidFaceFKHL_BS": JKMTools.ValidFaceFKHL_BS(mac, jkm, mode, photoPath, info, info.@event, body, ref ret); break;
                    case "ValidSJFYFace": JKMTools.ValidSJFYFace(mac, jkm, mode, photoPath, info, info.@event, ref ret); break;
                    case "ValidSJFYFaceHS": JKMTools.ValidSJFYFaceHS(mac, jkm, mode, photoPath, info, info.@event, ref ret); break;
                    default: JKMTools.ValidFace(mac, jkm, mode, photoPath, info, info.@event, addEmp, ref ret); break;
                }
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(ret));
        }
    }
}
