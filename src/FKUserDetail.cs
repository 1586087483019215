/*
 * Queues visitor photo jobs in a static in-memory list, then drains the list to save the images
 * and write the visitor records. The seven-argument WriteData adds at most one entry per ID
 * number. The parameterless WriteData takes entries from the end of the list, saves the inline
 * base64 image with SavePic, downloads the document photo from the device with UrlToImageBase64,
 * and passes the entry to the DAL when either save returned a path. Both save methods pick the
 * same folder from the device cache: CustomCode first, then DeptID when SiteAndAttendance is "1",
 * else the shared root. Each save checks the target with IsFileInFolder before writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DAL;
using DBUtility;
using Model;
using LTP.Common;
using System.IO;
using System.Drawing;
using System.Net;

namespace BLL {
    public static class FKUserDetail {
        /// <summary>
        /// Shared between the two WriteData overloads: the first only appends to it, and the second
        /// only removes from it.
        /// </summary>
        public static List<Model.FKUserDetail> listDetail = new List<Model.FKUserDetail>();
        public static void WriteData(string ip, string idNumber, string name, string photoPath, string img, string dbName, Model.LTPCache mac) {
            try {
                // An entry is keyed by ID number, so a second call for the same person is dropped
                // until the queued entry has been processed and removed.
                var detail = listDetail.Where(c => c.Shenfenzheng.Equals(idNumber)).FirstOrDefault();
                if (detail == null) {
                    var newModel = new Model.FKUserDetail();
                    newModel.Shenfenzheng = idNumber;
                    newModel.Name = name;
                    newModel.photoPath = photoPath;
                    newModel.img = img;
                    newModel.ip = ip;
                    newModel.mac = mac;
                    if (!string.IsNullOrEmpty(dbName)) {
                        // Brackets the database name and doubles any "]", so "Site]A" becomes
                        // "[Site]]A].dbo.". A null or empty name is stored unchanged.
                        dbName = string.Format("[{0}].dbo.", dbName.Replace("]", "]]"));
                    }
                    newModel.dbName = dbName;
                    listDetail.Add(newModel);
                }
            } catch (Exception ex) {
                // Errors are logged and not rethrown, so the caller keeps going.
                LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), "AI人脸识别照片采集异常:" + ex.Message + ex.StackTrace);
            } finally {

            }
        }
        public static void WriteData() {
            var path = "";
            var imgurl = "";
            var imgName = "";
            var model = new Model.FKUserDetail();
            var dal = new DAL.FKUserDetail();
            // The count is read once. Entries appended while the loop runs sit above this index,
            // so they are left for the next call.
            var iCount = listDetail.Count;
            while (iCount - 1 >= 0) {
                try {
                    var dtn = DateTime.Now;
                    // Cleared on every pass so a path saved for the previous entry cannot be
                    // written onto this one. imgName is not reset because each branch sets it
                    // before use.
                    path = "";
                    imgurl = "";
                    model = listDetail[iCount - 1];
                    model.AddTime = dtn;
                    model.Remark = "自动采集";
                    model.IsBlack = false;
                    if (!string.IsNullOrWhiteSpace(model.img)) {
                        // The inline image is named after the ID number, and the document photo
                        // after the ID number plus "ZJ", so both files can exist in one folder.
                        imgName = model.Shenfenzheng;
                        imgurl = SavePic(model.img, imgName, model.mac);
                    }
                    if (!string.IsNullOrWhiteSpace(model.photoPath)) {
                        imgName = model.Shenfenzheng + "ZJ";
                        // photoPath is appended directly after the port, so it needs its own
                        // leading "/".
                        var pathUrl = string.Format("http://{0}:8090{1}", model.ip, model.photoPath);
                        path = UrlToImageBase64(pathUrl, imgName, model.mac);
                    }
                    // A record is written only if at least one image was saved. The other field is
                    // then stored as "".
                    if (path != "" || imgurl != "") {
                        model.ImageZJUrl = path;
                        model.ImageUrl = imgurl;
                        dal.AddOrUpdate(model);
                    }
                } catch (Exception ex) {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), "AI人脸识别照片采集写入异常1:" + ex.Message + ex.StackTrace);
                } finally {
                    try {
                        // Runs whether or not the save succeeded, so a failed entry is dropped
                        // rather than retried on a later call.
                        if (listDetail.Count > 0) {
                            listDetail.Remove(listDetail[iCount - 1]);
                        }
                    } catch (Exception ex) {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), "AI人脸识别照片采集写入异常2:" + ex.Message + ex.StackTrace);
                    }
                }
                iCount--;
            }
        }
        /// <summary>
        /// url图片转base64(zj,img)保存
        /// </summary>
        /// <param name="url">图片地址</param>
        /// <returns>保存路径</returns>
        public static string UrlToImageBase64(string url, string imgName, Model.LTPCache mac) {
            // Returns the site-relative URL of the saved JPEG. It returns "" when the target path
            // leaves the folder or when the download, decode or write fails.
            string imgURL = "";
            try {
                var bsPath = DBUtility.Util.BSPath;
                var savePath = "";
                var imgpath = "";
                var relativedPath = "";
                // Folder precedence: a device CustomCode wins, DeptID is used only in
                // SiteAndAttendance mode "1", and otherwise the shared FKUserDetail folder is
                // used.
                if (!string.IsNullOrEmpty(mac.CustomCode)) {
                    savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail\\" + mac.CustomCode;
                    relativedPath = "/Resources/RsEmpPhoto/FKUserDetail/" + mac.CustomCode;
                } else if (mac.SiteAndAttendance == "1") {
                    savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail\\" + mac.DeptID.ToString();
                    relativedPath = "/Resources/RsEmpPhoto/FKUserDetail/" + mac.DeptID.ToString();
                } else {
                    savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail";
                    relativedPath = "/Resources/RsEmpPhoto/FKUserDetail";
                }
                if (!Directory.Exists(savePath)) {
                    Directory.CreateDirectory(savePath);
                }
                imgpath = savePath + "\\" + imgName + ".jpg";
                relativedPath = relativedPath + "/" + imgName + ".jpg";
                // Stops before any download if imgName would place the file outside savePath.
                if (!IsFileInFolder(savePath, imgpath)) {
                    return imgURL;
                }
                WebClient wc = new WebClient();
                byte[] pBuffer = wc.DownloadData(url);
                using (MemoryStream Mystream = new MemoryStream(pBuffer)) {
                    // Decoding through Image rejects data that is not an image, and the throw
                    // reaches the catch below. Valid images are re-encoded as JPEG whatever their
                    // source format.
                    using (Image img = Image.FromStream(Mystream)) {
                        // The old file is deleted first, so collecting the same person again
                        // replaces the photo.
                        if (File.Exists(imgpath))
                            File.Delete(imgpath);
                        using (FileStream fs = File.Create(imgpath)) img.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    // Set only after the save completes, so any earlier failure leaves "".
                    imgURL = relativedPath;
                }
            } catch (Exception e) {
                LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), "访客证件照片下载保存异常:" + url + "," + e.Message);
            }
            return imgURL;
        }
        private static string SavePic(string image, string imgName, Model.LTPCache mac) {
            // Same folder and path-check rules as UrlToImageBase64, but the base64 string is
            // decoded by Util.Base64GenImagePath_Save. The relative URL is returned only when that
            // call reports true.
            string imgURL = "";
            try {
                var bsPath = DBUtility.Util.BSPath;
                if (!string.IsNullOrEmpty(image)) {
                    var savePath = "";
                    var imgpath = "";
                    var relativedPath = "";
                    if (!string.IsNullOrEmpty(mac.CustomCode)) {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail\\" + mac.CustomCode;
                        relativedPath = "/Resources/RsEmpPhoto/FKUserDetail/" + mac.CustomCode;
                    } else if (mac.SiteAndAttendance == "1") {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail\\" + mac.DeptID.ToString();
                        relativedPath = "/Resources/RsEmpPhoto/FKUserDetail/" + mac.DeptID.ToString();
                    } else {
                        savePath = bsPath + "\\Resources\\RsEmpPhoto\\FKUserDetail";
                        relativedPath = "/Resources/RsEmpPhoto/FKUserDetail";
                    }
                    if (!Directory.Exists(savePath)) {
                        Directory.CreateDirectory(savePath);
                    }
                    imgpath = savePath + "\\" + imgName + ".jpg";
                    relativedPath = relativedPath + "/" + imgName + ".jpg";
                    if (!IsFileInFolder(savePath, imgpath)) {
                        return imgURL;
                    }
                    bool saved = DBUtility.Util.Base64GenImagePath_Save(image, savePath, imgpath);
                    if (saved) {
                        imgURL = relativedPath;
                    }
                }

            } catch (Exception ex) {
                LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), "访客照片保存异常:" + imgName + "," + ex.Message);
                imgURL = "";
            } finally {

            }
            return imgURL;
        }
        private static bool IsFileInFolder(string folder, string filePath) {
            // Resolves both paths and compares the file's directory with the folder, ignoring case
            // and trailing separators. With folder "C:\r\F" the file "C:\r\F\x.jpg" passes, while
            // a name like "..\x" resolves to "C:\r\x.jpg" and fails.
            var folderFull = Path.GetFullPath(folder).TrimEnd('\\', '/');
            var fileDir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            return string.Equals(fileDir, folderFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
