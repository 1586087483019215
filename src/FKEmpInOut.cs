/*
 * Saves one check record through the data layer, first writing its Base64 photo, if one is given,
 * to a folder under HRServerPhotoPath named by the check date. Customer types "1" and "3" return
 * before anything is written or saved. For type "4" the folder also puts the cache's CustomCode
 * between the root and the date.
 */
using System;
using Model;
using DBUtility;

namespace BLL
{
    public class FKEmpInOut
    {
        public static void AddJL(Model.LTPCache mac, Model.FKEmpInOut info, string Shenfenzheng, string Name, string photoes, string SiteAndAttendance, string HRServerPhotoPath)
        {
            DAL.FKEmpInOut dal = new DAL.FKEmpInOut(mac);
            string photoDir = "";
            string photoName = "";
            string photoFile = "";
            //判断客户
            switch (SiteAndAttendance)
            {
                case "1":
                    return;
                case "3":
                    return;
            }

            if (photoes != "")
            {
                if (SiteAndAttendance == "4")
                {
                    photoDir = HRServerPhotoPath.TrimEnd('\\') + "\\" + mac.CustomCode + "\\" + info.Checktime.ToString("yyyyMMdd");
                }
                else
                {
                    photoDir = HRServerPhotoPath.TrimEnd('\\') + "\\" + info.Checktime.ToString("yyyyMMdd");
                }
                // The name joins DBName, the check time down to milliseconds, and FK plus
                // Kaoqinhao, e.g. DB1-<yyyyMMddHHmmssfff>-FK1001.JPEG.
                photoName = mac.DBName + "-" + info.Checktime.ToString("yyyyMMddHHmmssfff") + "-FK" + info.Kaoqinhao + ".JPEG";
                photoFile = photoDir + "\\" + photoName;
                // When the image write returns null, both photo fields are blanked, but the record
                // is still saved below.
                if (DBUtility.Util.Base64StringToImage(photoes, photoDir, photoFile) != null)
                {
                    info.Photopath = photoDir;
                    info.Photoname = photoName;
                }
                else
                {
                    info.Photopath = "";
                    info.Photoname = "";
                }
            }
            dal.Add(info);
        }
    }
}
