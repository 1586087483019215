/*
 * Turns alarm and face-recognition pushes from AI camera boxes into stored records. Each entry
 * point resolves the reporting channel to a device entry with AIAlarm.GenMac and stops quietly
 * when that returns null. It then refreshes the device's last-seen time and writes any base64
 * image to disk under a folder chosen by the SiteAndAttendance setting. It builds an alarm row
 * with a readable type label and writes it through the DAL. Face results first pass a 90-second
 * duplicate filter held in a static dictionary shared by all callers, then have the employee or
 * visitor id parsed out of the recognition text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Model.BRINEZA;

namespace BLL.BRINEZA
{
	/// <summary>
	/// Holds only static members, so the duplicate cache below is one per process and is shared by
	/// every thread that handles a push.
	/// </summary>
	public class FaceReuest
	{  static Dictionary<string, DateTime> jlSpanTime = new Dictionary<string, DateTime>();//设备识别90秒内不重复抓拍,因识别系统不稳定
	 /// <summary>
	 /// Maps the text alert type sent with a MegVii alarm to the Chinese label stored in AlarmType;
	 /// for example "no_safetycap" gives the no-hard-hat label.
	 /// </summary>
	 static string AIAlarmType_MegVii(string AlarmType)
        {
            string sRet = "";
           
            switch (AlarmType)
            {
                case "park"://停车
                    sRet = "车辆禁停"; break;
                case "exit":
                    sRet = "车辆离开"; break;
                case "call"://打电话
                    sRet = "打电话检测"; break;
                case "watch_phone":
                    sRet = "看手机"; break;
                case "smoke":
                    sRet = "吸烟检测"; break;
                case "flame":
                    sRet = "烟火检测"; break;
                case "smog":
                    sRet = "烟雾报警"; break;
                case "sundry_detect":
                    sRet = "杂物堆放"; break;
                case "oil_spill":
                    sRet = "液体泄露检测"; break;
                case "person_off_duty_querying":
                    sRet = "离岗检测"; break;
                case "gathering":
                    sRet = "人员聚众"; break;
                case "fight":
                    sRet = "人员扭打"; break;
                case "intrusion":
                    sRet = "区域入侵"; break;
                case "tripwire":
                    sRet = "越界"; break;
                case "sleep":
                    sRet = "睡岗检测"; break;
                case "mask_area":
                    sRet = "屏蔽区域"; break;
                case "fall":
                    sRet = "跌倒检测"; break;
                case "mice":
                    sRet = "老鼠检测"; break;
                case "trashbin":
                    sRet = "垃圾桶未盖"; break;
                case "head_count":
                    sRet = "区域人数统计"; break;
                case "cross_line":
                    sRet = "出入口人数统计"; break;
                case "person_over_querying":
                    sRet = "超员"; break;
                case "person_less_querying":
                    sRet = "少员"; break;
                case "no_safetybelt":
                    sRet = "未佩戴安全带"; break;
                case "no_safetycap":
                    sRet = "未戴安全帽"; break;
                case "no_uniform":
                    sRet = "未穿工服"; break;
                case "no_vest":
                    sRet = "未佩戴反光衣报警"; break;
                case "wander":
                    sRet = "人员徘徊"; break;
            }
            // Any alert type not listed, and null, falls through the switch, so the empty string
            // is returned and the alarm is still stored with an empty type.
            return sRet;
        }

        /// <summary>
        /// Maps numeric behaviour-alarm codes to labels, for example 4 to no hard hat and 62 to
        /// fall detection; unlisted codes give the empty string. The case order has no effect.
        /// </summary>
        private static string AIAlarmType(int AlarmType)
        {
            string sRet = "";
            switch (AlarmType)
            {
                case 4://未戴安全帽
                    sRet = "未戴安全帽"; break;
                case 5://未穿工服
                    sRet = "未穿工服"; break;
                case 6://打电话
                    sRet = "打电话检测"; break;
                case 7:
                    sRet = "吸烟检测"; break;
                case 8:
                    sRet = "烟火检测"; break;
                case 17:
                    sRet = "离岗检测"; break;
                case 20:
                    sRet = "区域入侵"; break;
                case 21:
                    sRet = "电动车禁入"; break;
                case 22:
                    sRet = "车辆违停占用"; break;
                case 16:
                    sRet = "睡岗检测"; break;
                case 18:
                    sRet = "逃生通道堵塞"; break;
                case 19:
                    sRet = "物品遗失"; break;
                case 62:
                    sRet = "跌倒检测"; break;
                case 63:
                    sRet = "人数异常检测"; break;
                case 33:
                    sRet = "口罩检测"; break;
                case 35:
                    sRet = "区域人数统计"; break;
                case 45:
                    sRet = "绊线统计"; break;
                case 65:
                    sRet = "反光衣检测"; break;
            }
            return sRet;
        }

        /// <summary>
        /// Label lookup for face alarms only: 11 is a face capture, 12 a successful comparison and
        /// 13 a failed comparison; any other code gives the empty string.
        /// </summary>
        private static string AIAlarmTypes(int AlarmType)
        {
            string sRet = "";
            switch (AlarmType)
            {
                case 11:
                    sRet = "人脸抓拍报警"; break;
                case 12:
                    sRet = "人脸比对成功报警"; break;
                case 13:
                    sRet = "人脸比对失败报警"; break;

            }
            return sRet;
        }

        /// <summary>
        /// Replaces every character that the runtime reports as invalid in a file name with an
        /// underscore, so a device name such as "cam/1" becomes "cam_1" before it is used in a
        /// path.
        /// </summary>
        private static string ToFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>
        /// Stores one behaviour alarm. It resolves the device, builds the row, saves the optional
        /// big image and then always inserts the row, with or without a picture.
        /// </summary>
        public static void Add(Model.BRINEZA.BehaviorResults model, Model.LTPCache macZJ, string rootPath)
        {
            DAL.BRINEZA.AIAlarm dal = new DAL.BRINEZA.AIAlarm();
            // ChannelName goes through Regex.Unescape so escape sequences in the pushed name
            // become real characters before the device lookup; a null result means the channel
            // maps to no device and nothing is recorded.
            Model.LTPCache macInfo = AIAlarm.GenMac(macZJ, model.ChannelId.ToString(), System.Text.RegularExpressions.Regex.Unescape(model.ChannelName), model.IPCAddr.ToString());
            if (macInfo != null)
            {
                // Both time updates run before the row is built, so the device counts as active
                // even if saving the picture fails later.
                MacTime.AddMacTime(macInfo);
                KqJLDeal.AddDBTime(macInfo);//自动修正中控时间
                string ShowWeb = DBUtility.Util.SiteAndAttendance;
                Model.BRINEZA.AIAlarm modelAlarm = new Model.BRINEZA.AIAlarm();
                modelAlarm.DeptID = macZJ.DeptID;
                modelAlarm.MachineID = macInfo.ID;
                // Timestamp is treated as seconds and turned into a DateTime by the helper.
                modelAlarm.CheckTime = DBUtility.Util.TicksToDateBySeconds(model.Timestamp);
                modelAlarm.AlarmType = AIAlarmType(model.AlarmType);
                // DataID is device name plus timestamp; the image file name adds the alarm type, so
                // two alarms of different types from one device in the same second keep their own
                // files.
                modelAlarm.DataID = string.Format("{0}_{1}", model.DeviceName, model.Timestamp);
                // Empty strings rather than null, so a row with no saved image still carries
                // defined picture columns.
                modelAlarm.AlarmPicture1 = "";
                modelAlarm.AlarmPicture2 = "";

                #region 图片BigImage
                // The image is saved only when both the type and the base64 data are non-empty;
                // otherwise the row is written with empty picture paths.
                if (model.BigImage != null)
                {
                    if (!string.IsNullOrEmpty(model.BigImage.ImageType) && !string.IsNullOrEmpty(model.BigImage.Image))
                    {
                        // For example, device "cam", timestamp 1700000000 and type 4 give
                        // "cam_1700000000_4fa.JPEG".
                        string fileName = ToFileName(modelAlarm.DataID + "_" + model.AlarmType + "fa.JPEG");
                        string relativePath;
                        string currFilePath; //判断文件夹是否存在 
                        //Web显示选项(1-智能化搜索;2-云平台;3-云平台(按设备机身号命名);4-云平台(按客户编号处理);5-云平台(按设备IP命名))
                        if (ShowWeb == "1")
                        {
                            // Setting "1" puts files in a subfolder named after the department id,
                            // "3" or "4" in one named after the customer code, and any other value
                            // directly in Resources\AI.
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            currFilePath = "\\" + "Resources\\AI";
                            relativePath = "\\" + "Resources\\AI\\" + fileName;
                        }
                        string SavePhotoPath = rootPath + relativePath;
                        currFilePath = rootPath + currFilePath;
                        //保存照片
                        if (DBUtility.Util.Base64StringToImage(model.BigImage.Image, currFilePath, SavePhotoPath) != null)
                        {
                            // The stored value is the web form of the path, for example
                            // "/Resources/AI/7/cam_1700000000_4fa.JPEG". Both picture columns get
                            // the same file because behaviour alarms bring only one image.
                            modelAlarm.AlarmPicture1 = relativePath.Replace("\\", "/");
                            modelAlarm.AlarmPicture2 = modelAlarm.AlarmPicture1;
                        }
                    }
                }
                #endregion

                // The row goes to the database named by macZJ.DBNameStr, which comes from the
                // parent device entry and not from the channel entry.
                dal.Add(modelAlarm, macZJ.DBNameStr);

            }
        }

        /// <summary>
        /// 爱博人脸抓拍/比对图片
        /// </summary>
        /// <param name="model"></param>
        public static void Adds(Model.BRINEZA.FaceResults model, Model.LTPCache macZJ, string rootPath)
        {
            // Same flow as Add, for face capture and comparison results: the panoramic image fills
            // AlarmPicture1 and the face crop fills AlarmPicture2, each saved independently.
            DAL.BRINEZA.AIAlarm dal = new DAL.BRINEZA.AIAlarm();
            Model.LTPCache macInfo = AIAlarm.GenMac(macZJ, model.ChannelId.ToString(), System.Text.RegularExpressions.Regex.Unescape(model.ChannelName), model.IPCAddr.ToString());
            if (macInfo != null)
            {
                MacTime.AddMacTime(macInfo);
                KqJLDeal.AddDBTime(macInfo);//自动修正中控时间
                string ShowWeb = DBUtility.Util.SiteAndAttendance;
                Model.BRINEZA.AIAlarm modelAlarm = new Model.BRINEZA.AIAlarm();
                modelAlarm.DeptID = macZJ.DeptID;
                modelAlarm.MachineID = macInfo.ID;
                modelAlarm.CheckTime = DBUtility.Util.TicksToDateBySeconds(model.Timestamp);
                modelAlarm.AlarmType = AIAlarmTypes(model.AlarmType);
                modelAlarm.DataID = string.Format("{0}_{1}", model.DeviceName, model.Timestamp);
                modelAlarm.AlarmPicture1 = "";
                modelAlarm.AlarmPicture2 = "";

                #region 全景图片BigImage
                // These locals are reused by both image blocks, and each block assigns all of them
                // before use.
                string fileName;
                string relativePath;
                string currFilePath; //判断文件夹是否存在 
                string SavePhotoPath; //文件全路径

                if (model.BigImage != null)
                {
                    if (!string.IsNullOrEmpty(model.BigImage.ImageType) && !string.IsNullOrEmpty(model.BigImage.Image))
                    {
                        // The "fa" suffix marks the panoramic image; the crop below uses "fas", so
                        // the two files of one event never share a name.
                        fileName = ToFileName(modelAlarm.DataID + "_" + model.AlarmType + "fa.JPEG");

                        //Web显示选项(1-智能化搜索;2-云平台;3-云平台(按设备机身号命名);4-云平台(按客户编号处理);5-云平台(按设备IP命名))
                        if (ShowWeb == "1")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            currFilePath = "\\" + "Resources\\AI";
                            relativePath = "\\" + "Resources\\AI\\" + fileName;
                        }
                        SavePhotoPath = rootPath + relativePath;
                        currFilePath = rootPath + currFilePath;
                        //保存照片
                        if (DBUtility.Util.Base64StringToImage(model.BigImage.Image, currFilePath, SavePhotoPath) != null)
                        {
                            // If saving fails, AlarmPicture1 stays empty while AlarmPicture2 can
                            // still be filled by the small image.
                            modelAlarm.AlarmPicture1 = relativePath.Replace("\\", "/");
                        }
                    }
                }
                #endregion

                #region 照片SmallImage

                // The small-image block runs whether or not the big image was saved.
                if (model.SmallImage != null)
                {
                    if (!string.IsNullOrEmpty(model.SmallImage.ImageType) && !string.IsNullOrEmpty(model.SmallImage.Image))
                    {
                        // For example, "cam_1700000000_12fas.JPEG" for a successful comparison at
                        // that timestamp.
                        fileName = ToFileName(modelAlarm.DataID + "_" + model.AlarmType + "fas.JPEG");

                        //Web显示选项(1-智能化搜索;2-云平台;3-云平台(按设备机身号命名);4-云平台(按客户编号处理);5-云平台(按设备IP命名))
                        if (ShowWeb == "1")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            currFilePath = "\\" + "Resources\\AI";
                            relativePath = "\\" + "Resources\\AI\\" + fileName;
                        }
                        SavePhotoPath = rootPath + relativePath;
                        currFilePath = rootPath + currFilePath;
                        //保存照片
                        if (DBUtility.Util.Base64StringToImage(model.SmallImage.Image, currFilePath, SavePhotoPath) != null)
                        {
                            // A row may end up with a face crop but no panoramic picture, or the
                            // other way round.
                            modelAlarm.AlarmPicture2 = relativePath.Replace("\\", "/");
                        }
                    }
                }
                #endregion

                // Inserted once, after both image attempts, whatever their outcome.
                dal.Add(modelAlarm, macZJ.DBNameStr);
            }
        }
		 

        //旷视报警
        public static void AddMegVii(Model.MegVii.AIData.Root model,Model.MegVii.AIData.Alert_eventsItem events, Model.LTPCache macZJ, string rootPath)
        {
        
            // Handles one alert event from a MegVii alarm push; model carries the stream and
            // pictures, and events supplies the alert type used for the label and the ids.
            DAL.BRINEZA.AIAlarm dal = new DAL.BRINEZA.AIAlarm();
            // The stream id and name stand for the channel here, and no IP address is passed to
            // the device lookup.
            Model.LTPCache macInfo = AIAlarm.GenMac(macZJ, model.stream_id.ToString(), model.stream_name.ToString(), "");
            if (macInfo != null)
            {
                MacTime.AddMacTime(macInfo);
                KqJLDeal.AddDBTime(macInfo);//自动修正中控时间
                string ShowWeb = DBUtility.Util.SiteAndAttendance;
                Model.BRINEZA.AIAlarm modelAlarm = new Model.BRINEZA.AIAlarm();
                modelAlarm.DeptID = macZJ.DeptID;
                modelAlarm.MachineID = macInfo.ID;
                // recv_ts, the time carried in the push, becomes CheckTime through
                // DBUtility.Util.GetTime.
                modelAlarm.CheckTime = DBUtility.Util.GetTime(model.recv_ts);
                modelAlarm.AlarmType = AIAlarmType_MegVii(events.alertor_type);
                // Serial, receive time and alert type together, so two alert types raised on the
                // same frame give different DataIDs and different image files.
                modelAlarm.DataID = string.Format("{0}_{1}_{2}",macInfo.machine_sn, model.recv_ts, events.alertor_type);
                modelAlarm.AlarmPicture1 = "";
                modelAlarm.AlarmPicture2 = "";

                #region 截图photo_crop
                // IsNullOrWhiteSpace also skips blank strings, so an empty crop field saves
                // nothing and leaves AlarmPicture1 empty.
                if (!string.IsNullOrWhiteSpace(model.photo_crop))
                {
                        // For example, "SN1_1700000000_smoke_crop.JPEG" for the cropped region.
                        string fileName = ToFileName(modelAlarm.DataID + "_crop.JPEG");
                        string relativePath;
                        string currFilePath; //判断文件夹是否存在 
                        //Web显示选项(1-智能化搜索;2-云平台;3-云平台(按设备机身号命名);4-云平台(按客户编号处理);5-云平台(按设备IP命名))
                        if (ShowWeb == "1")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            currFilePath = "\\" + "Resources\\AI";
                            relativePath = "\\" + "Resources\\AI\\" + fileName;
                        }
                        string SavePhotoPath = rootPath + relativePath;
                        currFilePath = rootPath + currFilePath;
                        //保存照片
                        if (DBUtility.Util.Base64StringToImage(model.photo_crop, currFilePath, SavePhotoPath) != null)
                        {
                            // The crop goes to AlarmPicture1; the full frame below goes to
                            // AlarmPicture2.
                            modelAlarm.AlarmPicture1 = relativePath.Replace("\\", "/");
                        }
                    }
             

                 #endregion
                //原图photo
                if (!string.IsNullOrWhiteSpace(model.photo))
                {
                        // The full frame has no suffix, so it is "SN1_1700000000_smoke.JPEG"
                        // beside the crop file.
                        string fileName = ToFileName(modelAlarm.DataID + ".JPEG");
                        string relativePath;
                        string currFilePath; //判断文件夹是否存在 
                        //Web显示选项(1-智能化搜索;2-云平台;3-云平台(按设备机身号命名);4-云平台(按客户编号处理);5-云平台(按设备IP命名))
                        if (ShowWeb == "1")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            currFilePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString();
                            relativePath = "\\" + "Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            currFilePath = "\\" + "Resources\\AI";
                            relativePath = "\\" + "Resources\\AI\\" + fileName;
                        }
                        string SavePhotoPath = rootPath + relativePath;
                        currFilePath = rootPath + currFilePath;
                        //保存照片
                        if (DBUtility.Util.Base64StringToImage(model.photo, currFilePath, SavePhotoPath) != null)
                        {
                            // Each picture column is filled only if its own save succeeded.
                            modelAlarm.AlarmPicture2 = relativePath.Replace("\\", "/");
                        }
                    }
               

                // Inserted even when neither picture was present or saved.
                dal.Add(modelAlarm, macZJ.DBNameStr);
            }
        }

        //旷视 人脸识别
        public static void AddFaceMegVii(Model.MegVii.FaceData.Root model, Model.LTPCache macZJ, string rootPath)
        {
            
            // Any exception from device resolution, id parsing, the photo save or the insert is
            // logged with the device serial and thrown again, so the caller sees the failure.
            try
            {
                // The device time is read first because the duplicate filter and CheckTime both
                // use it.
                DateTime dtSpan = DBUtility.Util.GetTime(model.timestamp); //设备识别时间
                try
                {
                    #region 设备90秒内不重复抓拍,设备有时不稳定多次识别同个人多次抓拍
                    // The recognition text is part of the key, so different people seen on the
                    // same channel are filtered separately.
                    string snspan = string.Format("{0}_{1}_{2}", macZJ.machine_sn, model.video_number.ToString(),model.Description);
                    // The dictionary is static and shared by every caller, so the check and the
                    // update run under its lock.
                    lock (jlSpanTime)
                    if (jlSpanTime.ContainsKey(snspan))
                    {
                        DateTime lastTime = jlSpanTime[snspan];
                        // Only a strictly later timestamp is stored; an event with an equal or
                        // earlier time within 90 seconds is a repeat and is skipped without
                        // touching the cached time.
                        if (dtSpan > lastTime)
                        {
                            // For example, with 10:00:00 cached, an event at 10:01:00 is 60
                            // seconds later and is dropped; one at 10:01:40 is 100 seconds later,
                            // is stored as the new time and goes on.
                            double iSpan = new TimeSpan(dtSpan.Ticks - lastTime.Ticks).TotalSeconds;
                            if (iSpan < 90)
                            {
                                return;//跳过
                            }
                            // Only an accepted later event moves the cached time forward, so a
                            // steady stream of repeats cannot keep pushing the window along.
                            jlSpanTime[snspan] = dtSpan;//更新缓存时间
                        }
                        else if (new TimeSpan(lastTime.Ticks - dtSpan.Ticks).TotalSeconds < 90)
                        {
                            // An event that is older by 90 seconds or more goes on to be recorded,
                            // but the cached time keeps the newer value.
                            return;//跳过
                        }
                    }
                    else
                    {
                        // The first sighting of a key is recorded at once and always goes on to be
                        // stored.
                        jlSpanTime.Add(snspan, dtSpan);
                    }
                    #endregion
                }
                catch (Exception E)
                {
                    // A failure inside the filter is only logged and the event then goes on to be
                    // processed, so the filter never blocks a record.
                    LogManage.WriteLog(Model.AccessLog.AllLogType.BLL.ToString(), string.Format("设备120秒钟短时间同个人重复识别，结果集Description：{0}，打卡时间：{1},sn:{2},DateTime.Now：{3},异常:{4}", new object[] {model.Description, dtSpan.ToString("yyyy-MM-dd HH:mm:ss") ,string.Concat(macZJ.machine_sn,model.video_number.ToString()), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), E.Message+E.StackTrace }));
                }
                finally { }

                // The channel lookup runs after the filter, so a dropped duplicate never touches
                // the device times.
                Model.LTPCache macInfo = AIAlarm.GenMac(macZJ, model.video_number.ToString(), model.screen_token.ToString(), "");
                if (macInfo != null)
                {
                    MacTime.AddMacTime(macInfo);
                    KqJLDeal.AddDBTime(macInfo);//自动修正中控时间
                    //人脸识别结果入库表
                    DAL.MegVii.AISnapRec dal = new DAL.MegVii.AISnapRec(macZJ.DBName);
                    string ShowWeb = DBUtility.Util.SiteAndAttendance;
                    // Face results go to the AISnapRec table of macZJ.DBName, not to the alarm
                    // table used by the other methods.
                    Model.MegVii.AISnapRec modelAlarm = new Model.MegVii.AISnapRec();
                    modelAlarm.DeptID = macZJ.DeptID;
                    modelAlarm.MachineID = macInfo.ID;
                    // Temperature is always stored as zero.
                    modelAlarm.temperature =new decimal(0);
                    modelAlarm.CheckTime = dtSpan;
                    // int.Parse throws when the device's Area is not numeric, and the outer catch
                    // then logs and rethrows.
                    modelAlarm.AreaID =int.Parse( macInfo.Area);
                    #region 人脸识别成功的提取工号
                    string Description = model.Description;//识别结果
                    int idx = 0;
                    string strEmpId="";string strEmpName="";
                    bool BoolHF=false;
                    // Text with no '[' or ']', such as an unmatched face, ends the method without
                    // storing a row, although the filter has already recorded its time.
                    if(Description.IndexOf('[')>=0 &&Description.IndexOf(']')>=0)
                    {
                       // The id is read from position 1 up to the first ']', so "[FK42]Name" gives
                       // id "FK42" and name "Name"; the text is expected to start with '['.
                       idx= Description.IndexOf(']');      
                        //工号
                       
                        strEmpId= Description.Substring(1, idx - 1);
                        // Everything after the first ']' becomes the name, which is empty when ']'
                        // is the last character.
                        strEmpName= Description.Substring(idx + 1, Description.Length - idx - 1);
                    }
                    else
                    {
                        return;
                    }
                    // An "HLFK" prefix marks a visitor only under that WebCustom setting; it sets
                    // BoolHF, which later sends the row down the visitor lookup.
                    if (strEmpId.IndexOf("HLFK") >= 0 && DBUtility.Util.WebCustom == Model.WebCustom.启锐.ToString() )
                    {
                        BoolHF = true;
                        strEmpId = strEmpId.Replace("HLFK", "");
                    }
                    else if (strEmpId.IndexOf("FK")>=0)
                    {
                        // Any other "FK" is stripped so that only the number remains, for example
                        // "FK42" becomes 42.
                        strEmpId = strEmpId.Replace("FK", "");
                    }
                    // A remaining id that is not numeric makes int.Parse throw, which the outer
                    // catch logs and rethrows.
                    modelAlarm.EmpId =int.Parse(strEmpId);
                    modelAlarm.Name = strEmpName;
                    #endregion

                    #region 抓拍识别图片
                    if (!string.IsNullOrWhiteSpace(model.fullImage))
                    {
                        // Named from the photo hash and the device timestamp, for example
                        // "<md5>_1700000000.JPEG".
                        string fileName = ToFileName(model.photo_md5 +"_"+ model.timestamp.ToString() + ".JPEG");
                        string relativePath;
                        //WEB显示选项(1-智能化搜索;2-云平台; 3-云平台(按设备SN命名))
                        if (ShowWeb == "1")
                        {
                            // Unlike the AI alarms, face photos go under HRServerPhotoPath with a
                            // date folder taken from CheckTime; in this branch the second
                            // assignment is the one used.
                            relativePath = DBUtility.Util.HRServerPhotoPath.TrimEnd('\\') + "\\" + macZJ.DeptID.ToString() + "\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                            relativePath = DBUtility.Util.HRServerPhotoPath.TrimEnd('\\') + "\\" + modelAlarm.CheckTime.ToString("yyyyMMdd");
                        }
                        else if (ShowWeb == "3" || ShowWeb == "4")
                        {
                            // Settings "3" and "4" add the customer code above the date folder,
                            // for example <root>\C001\20240101.
                            relativePath = DBUtility.Util.HRServerPhotoPath.TrimEnd('\\') + "\\" + macZJ.CustomCode + "\\" + modelAlarm.CheckTime.ToString("yyyyMMdd");
                        }
                        else
                        {
                            // Every other setting uses the date folder directly under the photo
                            // root.
                            relativePath = DBUtility.Util.HRServerPhotoPath.TrimEnd('\\') + "\\" + modelAlarm.CheckTime.ToString("yyyyMMdd");
                        }

                        // photopath keeps this full disk path, not a web path, and photoname only
                        // the file name.
                        string SavePhotoPath = relativePath + "\\" + fileName;
                        if (DBUtility.Util.Base64StringToImage(model.fullImage, relativePath, SavePhotoPath) != null)
                        {
                            // Both photo fields are set together, so either both point to the
                            // saved file or both are empty.
                            modelAlarm.photoname = fileName;
                            modelAlarm.photopath = SavePhotoPath;
                        }
                        else
                        {
                            modelAlarm.photoname = "";
                            modelAlarm.photopath = "";
                        }
                    }
                    else
                    {
                        // Without a full image the row is still written with empty photo fields.
                        modelAlarm.photoname = "";
                        modelAlarm.photopath = "";
                    }
                    #endregion

                    #region 员工姓名 访客姓名
                    //访客姓名 如果GroupName 为空显示 旷视特殊处理为访客
                    DAL.FKUserDetail dalFK = new DAL.FKUserDetail(macInfo.DBName);
                    // Visitor rows are filled from the visitor detail lookups, while all other
                    // rows may get employee data instead.
                    if (BoolHF)
                    {
                        modelAlarm.SourceTable = "FKInfo";
                        try
                        {
                            string EmpIdFK = "";
                            bool BoolFKIDCard = false;
                            // The parsed number is looked up in the visitor cache; EmpIdFK comes
                            // back empty when no visitor matches, and the detail lookup is then
                            // skipped.
                            dalFK.GetFKUserDetailByCache(macInfo, strEmpId, ref EmpIdFK, ref BoolFKIDCard);
                            if (EmpIdFK != "")
                            {
                                // Passes the row by ref so the lookup can fill visitor fields
                                // straight into it, using CheckTime to pick the visit.
                                dalFK.GetEmpHLFKByCache(macInfo, modelAlarm.CheckTime, EmpIdFK, ref modelAlarm);
                            }
                        }
                        catch (Exception E)
                        {
                            // A lookup failure is only logged, so the row is still inserted with
                            // the id and name parsed from the text.
                            LogManage.WriteLog11("MegViiAI人脸识别-FaceReport-数据-FaceReport-ip", string.Format("设备-{0}预警记录写入访客异常匹配处理:{1}", macInfo.machine_sn, E.Message+E.StackTrace));
                        }
                    }
                    else
                    {
                        // The source table is taken from the face library name only when exactly
                        // one group matched; otherwise it stays unset, and employee data is loaded
                        // only for the dorlatro custom build.
                        if (model.alertGroup != null && model.alertGroup.Count==1)
                        {
                            // The two known library names become the table names "EmpInfo" and
                            // "FKInfo"; any other library name is stored as it is.
                            if (model.alertGroup[0].groupName == "员工人脸库")
                            {
                                modelAlarm.SourceTable = "EmpInfo";
                                
                            }
                            else if (model.alertGroup[0].groupName == "访客人脸库")
                            {
                                modelAlarm.SourceTable = "FKInfo";
                               
                            }
                            else
                            {
                                modelAlarm.SourceTable = model.alertGroup[0].groupName;
                               
                            }
                        }
                        if (DBUtility.Util.WebCustom == Model.WebCustom.启锐.ToString() || modelAlarm.SourceTable == "EmpInfo")//图片类型为“员工”
                        {
                            // Fills the row by ref from the employee cache using the numeric id
                            // parsed from the recognition text.
                            dalFK.GetEmpByCache(macInfo, modelAlarm.EmpId, ref modelAlarm);
                        }
                        else if (modelAlarm.SourceTable == "EmpInfo")
                        {
                        }
                    }
                    #endregion
                    
                    // The insert happens only after a device was found, the text held a bracketed
                    // id and every parse succeeded.
                    dal.Add(modelAlarm);
                }
            }
            catch (Exception E)
            {
                // Logged under its own category with the parent device serial before the exception
                // goes back to the caller.
                LogManage.WriteLog11("MegViiAI人脸识别-AddFaceMegVii-数据", string.Format("设备-{0}预警记录写入异常:{1}", macZJ.machine_sn,E.Message+E.StackTrace));
               // Rethrown so that the caller knows the record was not written.
               throw E;
            }
        }


    }

}
