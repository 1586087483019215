/*
 * Supports health-code risk display with two separate helpers. GetCache loads a named image from
 * the application's Resources\jkm folder as base64 and keeps it in the data cache for 60 minutes.
 * SavePic writes a base64 capture under a per-device, per-day folder with a GUID file name and
 * returns its site-relative URL, or "" on any failure.
 */
using DBUtility;
using LTP.Common;
using Model;
using Model.JKM;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Web;

namespace BLL
{
    /// <summary>
    /// 健康码风险提示
    /// </summary>
    public class JKMImage
    {
        /// <summary>
        /// 获取图片相对路径60分钟缓存
        /// </summary>
        /// <param name="paicName"></param>
        /// <returns></returns>
        public static string GetCache(string paicName)
        {
            string ret = "";
            // One cache entry per file name, for example "JKMImage_red.png".
            string key = string.Format("JKMImage_{0}", paicName);

            var tmpStr = DataCache.GetCache(key);
            // On a miss the file is read from disk. A missing file returns "" and is not cached,
            // so the next call checks the disk again.
            if (tmpStr == null)
            {
                try
                {

                    // Builds the physical path of the application root from the current request,
                    // so this needs an active HttpContext. Without one, the exception is swallowed
                    // and "" is returned.
                    string critical_path = HttpContext.Current.Server.MapPath(HttpContext.Current.Request.ApplicationPath.ToString());
                    string path = critical_path + "Resources\\jkm\\" + paicName;
                    if (File.Exists(path))
                    {
                        ret = Util.GetBase64FromImage(path);
                        // Stored with an expiry 60 minutes ahead and TimeSpan.Zero as the second
                        // time argument.
                        DataCache.SetCache(key, ret, DateTime.Now.AddMinutes(60), TimeSpan.Zero);
                    }
                }
                catch (Exception e)
                {

                }
            }
            else
            {
                ret = tmpStr.ToString();
            }
            return ret;

        }

        #region  保存抓拍照片 
        /// <summary>
        /// 保存抓拍照片 
        /// </summary>
        /// <param name="image"></param>
        /// <param name="bsPath"></param>
        /// <param name="checktime"></param>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static string SavePic(string image, string bsPath, DateTime checktime, Model.LTPCache mac)
        {
            // Folder precedence matches the visitor photos: CustomCode, then DeptID in mode "1",
            // then the shared JKM folder. Each adds a yyyyMMdd subfolder from checktime, not from
            // the current time.
            string imgURL = "";
            try
            {
                if (!string.IsNullOrEmpty(image))
                {
                    var savePath = "";
                    var imgpath = "";
                    var relativedPath = "";
                    // The "N" format gives 32 hex digits without hyphens, so each capture gets a
                    // new file name and never overwrites an earlier one.
                    string guid = System.Guid.NewGuid().ToString("N");
                    if (!string.IsNullOrEmpty(mac.CustomCode))
                    {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\JKM\\" + mac.CustomCode + "\\" + checktime.ToString("yyyyMMdd");
                        relativedPath = "/Resources/RsEmpPhoto/JKM/" + mac.CustomCode + "/" + checktime.ToString("yyyyMMdd");
                    }
                    else if (mac.SiteAndAttendance == "1")
                    {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\JKM\\" + mac.DeptID.ToString() + "\\" + checktime.ToString("yyyyMMdd");
                        relativedPath = "/Resources/RsEmpPhoto/JKM/" + mac.DeptID.ToString() + "/" + checktime.ToString("yyyyMMdd");
                    }
                    else
                    {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\JKM\\" + checktime.ToString("yyyyMMdd");
                        relativedPath = "/Resources/RsEmpPhoto/JKM/" + checktime.ToString("yyyyMMdd");
                    }

                    if (!Directory.Exists(savePath))
                    {
                        Directory.CreateDirectory(savePath);
                    }
                    imgpath = savePath + "\\" + guid + ".jpg";
                    relativedPath = relativedPath + "/" + guid + ".jpg";
                    bool saved = DBUtility.Util.Base64GenImagePath_Save(image, savePath, imgpath);
                    // The relative URL is returned only when the helper reports a successful
                    // write.
                    if (saved)
                    {
                        imgURL = relativedPath;
                    }
                }

            }
            catch (Exception)
            {
                // Any exception, including a null mac, yields "".
                imgURL = "";
            }
            finally
            {

            }
            return imgURL;
        }
        #endregion
    }

}
