/*
 * Turns recognition results from attendance terminals into database rows and saved photos.
 * AddJLFjKq and three of the AddJL overloads wrap their input into AcceptLogsItem records and pass
 * them to the core AddJL. The core AddJL walks the list, filters and deduplicates each record,
 * normalises its temperature, watermarks and writes its photo, then chooses tables by
 * SiteAndAttendance: "1" for site attendance, "3" for meeting sign-in, anything else for general
 * attendance or visitors. AddHealth, GetBsPhotoUrl, ValidHasQJ and SqlValue serve that loop. The
 * static jlSpanTime dictionary is shared by all calls and keeps the last accepted time for each
 * device and user.
 */
using LTP.Common;
using Model;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;


namespace BLL
{
    /// <summary>
    /// Stateless apart from jlSpanTime; every member is static, so callers use the class directly
    /// without creating an instance.
    /// </summary>
    public class KqJLUpload
    {
        /// <summary>
        /// Maps "machine_sn_user_id" to the last recognition time that passed the site-mode
        /// 60-second check. It is static and never pruned, so it lives for the whole process and
        /// grows with each new device/user pair. It is read and written without a lock.
        /// </summary>
        public static Dictionary<string, DateTime> jlSpanTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// 人员终端考勤--人脸考勤
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="workerCode"></param>
        /// <param name="workerName"></param>
        /// <param name="photoes"></param>
        /// <param name="dtNow"></param>
        /// <param name="SiteAndAttendance"></param>
        /// <param name="HRServerPhotoPath"></param>
        public static void AddJLFjKq(LTPCache mac,string workerCode, string workerName, string photoes, DateTime dtNow,
            string SiteAndAttendance, string HRServerPhotoPath)
        {
            // Any exception, including one from the name-matching update or the core AddJL, is
            // rethrown unchanged to the caller.
            try
            {
                // Holds exactly one record, built only when an employee is resolved.
                List<AcceptLogsItem> list = new List<AcceptLogsItem>();
                string imagUrl = "";
                string kaoqinhao = "";
                string idNumber = "";
                string name = "";
                int EmpId = 0;
                DAL.EmpInfo empIo = new DAL.EmpInfo();
                // First lookup matches workerCode as a badge within the device's department; the
                // ref arguments are filled when a match exists.
                DAL.cache.GetGongDiEmp(mac.DeptID, workerCode, ref EmpId, ref idNumber, ref name);
                //没匹配到工牌号，根据姓名匹配一个人
                if (EmpId > 0)
                    kaoqinhao = workerCode;
                else
                {
                    // Fallback when the badge is unknown: match by name in the same department,
                    // which also returns that person's current kaoqinhao through the ref argument.
                    DAL.cache.GetGongDiEmpByName(mac.DeptID, workerName, ref EmpId, ref idNumber, ref kaoqinhao);
                    // Only reached after a name match, so the matched employee gets the new badge
                    // written back before the record is stored.
                    if (EmpId > 0)
                    {
                        //更新员工的工号和卡号为新的工牌号
                        name = workerName;

                        // Moves the old Gonghao into Memo and sets both Gonghao and Kaoqinhao to
                        // workerCode, so later badge lookups for this person succeed. SqlValue
                        // doubles any single quotes in workerCode.
                        string sql = $"UPDATE EmpInfo SET Memo=Gonghao, Gonghao='{SqlValue(workerCode)}',Kaoqinhao='{SqlValue(workerCode)}' WHERE EmpId={EmpId} and   DeptID={mac.DeptID}";
                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                        // The record is stored under the new badge, not the kaoqinhao returned by
                        // the name lookup.
                        kaoqinhao = workerCode;
                    }
                }

                // When neither lookup finds anyone, nothing is written and the method returns
                // quietly.
                if (EmpId > 0)
                {
                    // Substring drops the first 23 characters of photoes; a photoes string shorter
                    // than 23 characters throws and the exception is rethrown below. The time is
                    // stored as "yyyy-MM-dd HH:mm:ss" text, which the core AddJL parses back.
                    list.Add(new AcceptLogsItem()
                    {
                        photo = "",
                        photoes = photoes.Substring(23, photoes.Length - 23),
                        recog_time = dtNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        recog_type = 1,
                        sn = mac.machine_sn,
                        temperature = "0",
                        user_id = kaoqinhao
                    });
                    // Passes the resolved EmpId, so the core AddJL skips its own per-record
                    // employee lookup in site mode.
                    AddJL(mac, list, EmpId, kaoqinhao, name, SiteAndAttendance, HRServerPhotoPath, ref imagUrl);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps a single recognition whose employee is already known into a one-item list.
        /// Shenfenzheng and Name are forwarded so site-mode watermarks and health rows can use
        /// them.
        /// </summary>
        public static void AddJL(LTPCache mac, int EmpID, string Shenfenzheng, string Name, string Kaoqinhao, string photoes,
            DateTime dtNow, string SiteAndAttendance, string HRServerPhotoPath, string temperature, ref string imagUrl)
        {
            List<AcceptLogsItem> list = new List<AcceptLogsItem>();
            list.Add(new AcceptLogsItem()
            {
                photo = "",
                photoes = photoes,
                recog_time = dtNow.ToString("yyyy-MM-dd HH:mm:ss"),
                recog_type = 1,
                sn = mac.machine_sn,
                temperature = temperature,
                user_id = Kaoqinhao
            });
            // EmpID is forwarded, so values above 0 bypass the employee lookup in the core method.
            AddJL(mac, list, EmpID, Shenfenzheng, Name, SiteAndAttendance, HRServerPhotoPath, ref imagUrl);
        }

        /// <summary>
        /// Wraps a single recognition known only by Kaoqinhao. EmpID -1 and empty Shenfenzheng/Name
        /// make the core method look the employee up for each record in site mode.
        /// </summary>
        public static void AddJL(LTPCache mac, string Kaoqinhao, string photoes, DateTime dtNow, string SiteAndAttendance,
            string HRServerPhotoPath, string temperature, ref string imagUrl)
        {
            List<AcceptLogsItem> list = new List<AcceptLogsItem>();
            // Devices may send the literal text "null"; it is treated like an empty value so later
            // checks see "" and no photo is saved.
            if (photoes == "null" || string.IsNullOrEmpty(photoes)) photoes = "";
            // An empty temperature becomes "-1" later in the core method, so "null" ends up as -1
            // as well.
            if (temperature == "null" || string.IsNullOrEmpty(temperature)) temperature = "";
            list.Add(new AcceptLogsItem()
            {
                photo = "",
                photoes = photoes,
                recog_time = dtNow.ToString("yyyy-MM-dd HH:mm:ss"),
                recog_type = 1,
                sn = mac.machine_sn,
                temperature = temperature,
                user_id = Kaoqinhao
            });
            // imagUrl is passed by ref and receives the URL of the last photo written.
            AddJL(mac, list, -1, "", "", SiteAndAttendance, HRServerPhotoPath, ref imagUrl);
        }

        /// <summary>
        /// Shortcut for batches from a device with no known employee; it adds only EmpID -1 and
        /// empty identity strings.
        /// </summary>
        public static void AddJL(LTPCache mac, List<AcceptLogsItem> list, string SiteAndAttendance, string HRServerPhotoPath, ref string imagUrl)
        {
            AddJL(mac, list, -1, "", "", SiteAndAttendance, HRServerPhotoPath, ref imagUrl);
        }
        /// <summary>
        /// 添加考勤记录公共方法
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="list"></param>
        public static void AddJL(LTPCache mac, List<AcceptLogsItem> list, int EmpID, string Shenfenzheng, string Name,
            string SiteAndAttendance, string HRServerPhotoPath, ref string imagUrl)
        {
            //自动校验设备时间
            KqJLDeal.AddDBTime(mac);
            // Constructed here but not referenced again in this method.
            DAL.GetRequest req = new DAL.GetRequest(mac, false);

            // An empty list does nothing beyond the device-time call above.
            if (list.Count > 0)
            {
                // photopath and photoname are declared outside the loop and only set when a photo
                // is handled. A record without a photo therefore reuses the previous record's
                // values, or "" for the first one, in the later inserts that include them.
                string photopath = "";
                string photoname = "";
                int EmpId = -1;
                decimal decTemperature = -1.0m;
                // Reset per record; lets only one KqJLLS_temp or visitor row be written per record
                // when several device types or branches would each insert one.
                bool jlWritten = false;//考勤记录是否已写入
                bool isGetWhitePeople = false;//当前人员是否为白名单人员
                string sql = "";
                string sqlTemperature = "";
                // Each record is handled on its own; a failed filter uses continue, so later
                // records are still processed.
                for (int i = 0; i < list.Count; i++)
                {
                    AcceptLogsItem model = list[i];//识别结果，一条记录
                    // Some payloads fill photos instead of photoes; copying it over lets every
                    // later step read only photoes.
                    if (string.IsNullOrWhiteSpace(model.photoes) && !string.IsNullOrWhiteSpace(model.photos))
                        model.photoes = model.photos;

                    // user_id values longer than 20 characters are skipped without logging. A null
                    // user_id throws here, and the exception leaves the method, abandoning the
                    // rest of the list.
                    if (model.user_id.Length > 20)
                    {
                        continue;
                    }
                    // recog_time must parse with DateTime.Parse. A bad value throws out of the
                    // method, so records after it in the list are not processed.
                    DateTime dt = DateTime.Parse(model.recog_time);//识别时间

                    jlWritten = false;
                    isGetWhitePeople = false;
                    // Only for the 巨哥 custom setting on a device with a non-zero inout. ValidHasQJ
                    // returns true for someone on leave, so such records are skipped and all
                    // others continue.
                    if (DBUtility.Util.WebCustom == WebCustom.巨哥.ToString()
                    && mac.inout != 0)//临时，扫描出入
                    {
                        isGetWhitePeople = !ValidHasQJ(mac, model.user_id, dt);
                        if (!isGetWhitePeople)
                            continue;
                    }

                    // The 60-second repeat filter applies only in site mode ("1").
                    if (SiteAndAttendance == "1")
                    {
                        try
                        {
                            //临时访客
                            if (model.user_id == "STRANGERBABY" || model.user_id == "-1")
                                continue;
                            // The key pairs device and user, so the same person on two devices is
                            // tracked separately.
                            string jlSpanTimeKey = $"{mac.machine_sn}_{model.user_id}";
                            if (jlSpanTime.ContainsKey(jlSpanTimeKey))
                            {
                                var heSpanTime = jlSpanTime[jlSpanTimeKey];
                                // Example: stored 08:00:00. A record at 08:00:45 gives span 45 and
                                // is skipped. One at 08:01:10 gives 70, passes, and becomes the
                                // stored time. A record at or before the stored time passes
                                // without changing it.
                                if (dt > heSpanTime)
                                {
                                    double span = (new TimeSpan(dt.Ticks - heSpanTime.Ticks)).TotalSeconds;
                                    if (span < 60) continue;
                                    jlSpanTime[jlSpanTimeKey] = dt;
                                }
                            }
                            else
                            {
                                // First sight of this pair always passes and starts the window.
                                jlSpanTime.Add(jlSpanTimeKey, dt);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in the dedupe step is only logged; the record then
                            // continues through the rest of the loop.
                            LogManage.WriteLog(Model.AccessLog.AllLogType.系统日志.ToString(),
                                string.Format("设备12秒钟短时间同个人重复识别排重异常，结果集user_id：{0}，recog_time：{1},sn:{2},DateTime.Now：{3}；异常信息如下:{4}"
                                , model.user_id, model.recog_time, model.sn, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ex.Message), mac.DBName);
                        }
                    }
                    // Normalises temperature to a number: empty or unparseable text becomes "-1".
                    // Every later insert places temperature unquoted or as text, so this keeps it
                    // numeric.
                    if (string.IsNullOrEmpty(model.temperature)
                    || !decimal.TryParse(model.temperature, out decTemperature))
                    {
                        model.temperature = "-1";
                        decTemperature = -1.0m;
                    }
                    else
                    {
                        //不合法的低温直接不写体温记录
                        if (decTemperature <= 34)
                        {
                            model.temperature = "-1";
                            decTemperature = -1.0m;
                        }
                    }

                    // Records whose own sn differs from the device being processed are logged and
                    // dropped. This runs after the dedupe step, so jlSpanTime may already hold the
                    // dropped record's time.
                    if (model.sn != mac.machine_sn)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.系统日志.ToString(),
                                    string.Format("接受设备识别结果repsonsedata.sn：{0}，model.sn：{1},mac.machine_sn:{2}"
                                , mac.machine_sn, model.sn, mac.machine_sn), mac.DBName);
                        continue;
                    }

                    // Times more than 12 months back or over a day ahead are logged, but the
                    // record is still stored.
                    if (dt < DateTime.Now.AddMonths(-12) || dt > DateTime.Now.AddDays(1))
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.系统日志.ToString(),
                                    string.Format("设备识别记录时间异常，结果集user_id：{0}，recog_time：{1},sn:{2},DateTime.Now：{3}"
                                , model.user_id, model.recog_time, model.sn, DateTime.Now.ToString("yyyy-MM-dd HH:mm")), mac.DBName);
                    }
                    // EmpId is reset on every record to the caller's EmpID, or -1, so a lookup
                    // result for one record does not carry into the next.
                    if (EmpID > 0)
                    {
                        EmpId = EmpID;
                    }
                    else EmpId = -1;


                    string imagePath;
                    string guid = System.Guid.NewGuid().ToString();
                    // NerifyCode "4" marks a record with a photo and "2" one without; only the
                    // site and general KqJLLS_temp inserts use this variable.
                    string nerifyCode = "4";
                    if (string.IsNullOrEmpty(model.photoes))
                    {
                        nerifyCode = "2";
                    }

                    if (SiteAndAttendance == "1")
                    {
                        // With EmpId -1, looks up the employee by badge. Shenfenzheng and Name are
                        // method parameters filled by ref, so their values persist into later
                        // records whose lookup finds nobody.
                        if (EmpId == -1) DAL.cache.GetGongDiEmp(mac.DeptID, model.user_id, ref EmpId, ref Shenfenzheng, ref Name);
                        if (model.photoes != "" && SiteAndAttendance == "1")//工地考勤
                        {
                            // The site watermark carries ID number, name, time and direction. When
                            // the helper returns a non-empty string it replaces photoes, and that
                            // value is what gets written below.
                            imagePath = DBUtility.Util.Base64GenImagePath_Watermark(Shenfenzheng, Name, model.photoes,
                                        guid, model.recog_time, mac.inout.ToString());
                            if (imagePath != "") model.photoes = imagePath;
                        }
                    }
                    else
                    {
                        // Outside site mode, watermarking happens only when the global Watermark
                        // setting is on, and it uses user_id in place of an ID number.
                        if (model.photoes != "" && DBUtility.Util.Watermark)
                        {
                            imagePath = DBUtility.Util.Base64GenImagePath_Watermark(model.user_id, "", model.photoes,
                                        guid, model.recog_time, mac.inout.ToString());
                            if (imagePath != "") model.photoes = imagePath;
                        }
                    }


                    switch (SiteAndAttendance)
                    {
                        case "1":
                            #region 工地考勤
                            if (model.photoes != "")
                            {
                                // Unlike the other branches this insert has no database prefix, so
                                // it goes to the connection's default database. Its DeptID column
                                // receives mac.Area, not mac.DeptID.
                                sql = @"INSERT INTO [kqphotoes_temp]([badgenumber] ,[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],[DeptID],[temperature])  
                                VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5},'{6}')";
                                // Photos go into one folder per recognition day, for example
                                // HRServerPhotoPath "D:\photoes\" plus "\" plus the yyyyMMdd
                                // folder. TrimEnd prevents a doubled backslash.
                                photopath = HRServerPhotoPath.TrimEnd('\\') + "\\" + dt.ToString("yyyyMMdd");
                                // Name is DeptID, recognition time to the millisecond, and
                                // user_id, so two recognitions of one user in the same millisecond
                                // share a file name.
                                photoname = mac.DeptID + "-" + dt.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                string filePath = photopath + "\\" + photoname;
                                // The URL is built before the file write, so imagUrl is set even
                                // if saving fails.
                                imagUrl = GetBsPhotoUrl(filePath);
                                //写照片到服务器磁盘
                                if (DBUtility.Util.Base64StringToImage(model.photoes, photopath, filePath) != null)
                                {
                                    sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), photopath, SqlValue(photoname), model.sn,
                                    mac.Area, model.temperature);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    if (!string.IsNullOrEmpty(model.temperature)
                                    && decimal.TryParse(model.temperature, out decTemperature) && EmpId > 0)//温度不为空
                                    {
                                        // After the earlier normalisation every kept reading is
                                        // already above 34, so this > 30 check passes for every
                                        // value that is not -1.
                                        if (decTemperature > 30)
                                        {
                                            // The NOT EXISTS guard on EmpID and checktime stops a
                                            // repeated upload of the same recognition from adding
                                            // a second temperature row. EveryDay holds the day as
                                            // a yyyyMMdd number.
                                            sqlTemperature = @"IF NOT EXISTS(SELECT 8 FROM KqTemperature WHERE EmpID={0} AND checktime='{4}')
                                                begin
                                                INSERT INTO KqTemperature( EmpID, MachineID, Area, Temperature, checktime, photopath, photoname, EveryDay)
                                                VALUES({0},{1},{2},{3},'{4}','{5}','{6}',{7})
                                                end";
                                            sqlTemperature = string.Format(sqlTemperature, EmpId, mac.ID, mac.Area, model.temperature,
                                                SqlValue(model.recog_time), photopath, SqlValue(photoname), dt.ToString("yyyyMMdd"));
                                            DBUtility.DbHelperSQL.ExecuteSql(sqlTemperature);
                                        }
                                    }
                                }
                            }

                            // Inserts the attendance row only if KqJLLS1Days has no row with the
                            // same badge, time and area, so replays of stored records are ignored.
                            // {3}, mac.Area, fills both AreaID and DeptID.
                            sql = @"IF NOT EXISTS(SELECT 8 FROM KqJLLS1Days WHERE BadgeNumber='{0}' AND CheckTime='{1}' AND AreaID={3})
                                     begin
                                    insert into [KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,cardid,door,inout,DeptID,Sensorid,[temperature])
                                    values ('{0}','{1}',0,'{9}',{2},{3},'{4}','{5}','{6}',{7},{3},'{8}','{10}')
                                    end";
                            // The fixed arguments fill cardid with "" and door with "0", and
                            // devTypeUse goes into Sensorid.
                            sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), mac.ID, mac.Area, mac.machine_sn,
                                "", "0", mac.inout, mac.devTypeUse, nerifyCode, model.temperature);
                            // This row is written whether or not a photo existed or was saved.
                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                            if (model.healthInfo != null)
                            {
                                // Identity found through the employee lookup overrides whatever
                                // the health payload carried, so the health record matches the
                                // stored employee.
                                if (Shenfenzheng != "")
                                {
                                    model.healthInfo.idCard = Shenfenzheng;
                                    model.healthInfo.name = Name;
                                }
                            }
                            // Called on every site-mode record that gets this far; AddHealth
                            // itself decides whether anything is written.
                            AddHealth(mac, SiteAndAttendance, model);
                            break;
                        #endregion
                        case "3":
                            #region 会议签到


                            // Meeting sign-in always resolves EmpId from the badge here, replacing
                            // any EmpID the caller passed.
                            EmpId = EmpInfo.GetEmpID(mac, model.user_id);
                            //新增照片，根据识别结果推送内容，判断是否需要保存照片
                            if (model.photoes != null)
                            {
                                // Every insert from here on is prefixed with mac.DBName, so it
                                // goes to that device's database.
                                sql = "INSERT INTO [" + mac.DBName + "].dbo.[kqphotoes_temp]([badgenumber] " +
                                    ",[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],temperature)  " +
                                    "VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5})";
                                // Meeting photos get an extra CustomCode folder between the root
                                // and the day folder.
                                photopath = HRServerPhotoPath.TrimEnd('\\') + "\\" +
                            mac.CustomCode + "\\" + dt.ToString("yyyyMMdd");

                                // Name combines DBName, the recognition time of day, the current
                                // server time to the millisecond and user_id. Two uploads of one
                                // record therefore give two files.
                                photoname = mac.DBName + "-" + dt.ToString("HHmmss") + "-" +
                                    DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                string filePath = photopath + "\\" + photoname;
                                imagUrl = GetBsPhotoUrl(filePath);
                                //写照片到服务器磁盘
                                if (DBUtility.Util.Base64StringToImage(model.photoes, photopath, filePath) != null)
                                {
                                    sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time),
                                   photopath, SqlValue(photoname), model.sn, model.temperature);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                }
                            }

                            // devTypeUse is a comma-separated list of roles, and each role writes
                            // its own table. For example "0,1" writes an attendance row and a
                            // door-access row for the same recognition.
                            foreach (string mType in mac.devTypeUse.Split(','))
                            {
                                switch (mType)
                                {
                                    case "4":
                                        // Meeting-room record with checktype 4; EmpId may be -1
                                        // when the badge is unknown.
                                        sql = @"INSERT INTO [" + mac.DBName + @"].dbo.SSRoomKqJl ( badgenumber,checktime,checktype,machine_sn ,machineID,AreaID,empid,inout)VALUES(
 '{0}','{1}',4,'{2}', '{3}', '{4}',{5},{6})";
                                        sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), model.sn, mac.ID, mac.Area, EmpId, mac.inout);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);

                                        break;
                                    case "3":
                                        //会议考勤  会议考勤还是使用的这个表
                                        sql = "insert into  [" + mac.DBName + "].dbo.MeetingAttenJL (badgenumber,checktime,checktype,machine_sn," +
                                            "MachineID,AreaID,flag,inout,EmpID)  VALUES('{0}','{1}',4,'{2}'," +
                                            "'{3}','{4}',0,{5},{6})";
                                        sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), mac.machine_sn, mac.ID,
                                            mac.Area, mac.inout, EmpId);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        break;
                                    case "5":
                                        // Roles "5" and "0" both insert into KqJLLS_temp.
                                        // jlWritten lets only the first of them in the list write
                                        // for this record.
                                        if (!jlWritten)
                                        {
                                            sql = "insert into [" + mac.DBName + "].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID," +
                                                    "AreaID,machine_sn,flag,everyday,temperature)\r\n                                values" +
                                                " ('{0}','{1}',0,4,{2},{3},'{4}',0,{5},{6})";
                                            sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), mac.ID, mac.Area,
                                                mac.machine_sn, dt.ToString("yyyyMMdd"), model.temperature);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            jlWritten = true;//表示考勤记录已经写入一条
                                        }
                                        break;
                                    case "0":
                                        if (!jlWritten)
                                        {
                                            // Same target as role "5" but also records the photo
                                            // path and name, and the SQL text is logged before it
                                            // runs.
                                            sql = "insert into [" + mac.DBName + @"].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,flag,everyday,photopath,photoname,temperature)
                                                    values ('{0}','{1}',0,4,{2},{3},'{4}',0,{5},'{6}','{7}',{8})";
                                            sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), mac.ID, mac.Area,
                                                mac.machine_sn, dt.ToString("yyyyMMdd"), photopath, SqlValue(photoname), model.temperature);
                                            LogManage.WriteLog(Model.AccessLog.AllLogType.系统日志.ToString(), sql);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            jlWritten = true;//表示考勤记录已经写入一条
                                        }
                                        // In school mode the employee's current in/out state
                                        // follows the latest scan. The lasttime condition stops an
                                        // older record that arrives late from overwriting a newer
                                        // state.
                                        if (mac.InSchool == 1)
                                        {
                                            sql = string.Format("UPDATE [" + mac.DBName + "].dbo.EmpInfo SET " +
                                                "inout='{0}',lasttime='{1}' WHERE Kaoqinhao='{2}' and lasttime<'{1}'", mac.inout, SqlValue(model.recog_time), SqlValue(model.user_id));
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        }
                                        break;
                                    case "1":
                                        //写门禁记录

                                        sql = "INSERT INTO [" + mac.DBName + "].dbo.wmMjjl(checktime,type,DevSN,badgenumber,FromTable,EmpID,InOut)" +
                                            "VALUES ( '{0}',4,'{1}','{2}','{3}',{4},{5})";
                                        // FromTable is always "Machines"; EmpId and inout are
                                        // inserted as unquoted numbers.
                                        sql = string.Format(sql, SqlValue(model.recog_time), mac.machine_sn, SqlValue(model.user_id), "Machines", EmpId, mac.inout);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);

                                        if (mac.InSchool == 1)
                                        {
                                            sql = string.Format("UPDATE [" + mac.DBName + "].dbo.EmpInfo SET " +
                                                "inout='{0}',lasttime='{1}' WHERE Kaoqinhao='{2}'  and lasttime<'{1}'", mac.inout, SqlValue(model.recog_time), SqlValue(model.user_id));
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        }

                                        break;

                                    default:
                                        break;
                                }
                            }
                            break;
                        #endregion
                        default:
                            if (model.photoes != "")
                            {
                                // Mode "4" nests photos under CustomCode like meeting sign-in.
                                // Every other mode uses only the day folder.
                                if (SiteAndAttendance == "4")
                                {
                                    photopath = HRServerPhotoPath.TrimEnd('\\') + "\\" + mac.CustomCode + "\\" + dt.ToString("yyyyMMdd");
                                }
                                else
                                {
                                    photopath = HRServerPhotoPath.TrimEnd('\\') + "\\" + dt.ToString("yyyyMMdd");
                                }
                                photoname = mac.DBName + "-" + dt.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                string filePath = photopath + "\\" + photoname;
                                imagUrl = GetBsPhotoUrl(filePath);
                                //写照片到服务器磁盘
                                if (DBUtility.Util.Base64StringToImage(model.photoes, photopath, filePath) != null)
                                {
                                    // A user_id containing "FK" anywhere is treated as a visitor
                                    // and goes to FKEmpInOut instead of the photo table.
                                    if (model.user_id.IndexOf("FK") >= 0)//访客模块
                                    {
                                        // NOT EXISTS on badge and time keeps a visitor scan from
                                        // being stored twice. recordInOrOut takes the device
                                        // direction.
                                        sql = "IF NOT exists(SELECT 8 FROM [" + mac.DBName + @"].dbo.[FKEmpInOut] WHERE Kaoqinhao='{5}' AND Checktime='{0}')
                                                begin
                                                    INSERT INTO [" + mac.DBName + @"].dbo.FKEmpInOut(Checktime, Photopath, Photoname, EveryDay, MachineID, Kaoqinhao,  temperature,recordInOrOut)
                                                    VALUES('{0}','{1}','{2}',{3},{4},'{5}',{6},{7})
                                                end";
                                        sql = string.Format(sql, SqlValue(model.recog_time), photopath, SqlValue(photoname), dt.ToString("yyyyMMdd"),
                                        mac.ID, SqlValue(model.user_id), model.temperature, mac.inout);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        // Marks the visitor row as done so the no-photo fallback
                                        // below does not insert it again.
                                        jlWritten = true;
                                    }
                                    else
                                    {
                                        sql = "INSERT INTO [" + mac.DBName + "].dbo.[kqphotoes_temp]([badgenumber] " +
                                    ",[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],temperature)  " +
                                    "VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5})";
                                        sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time),
                                       photopath, SqlValue(photoname), model.sn, model.temperature);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    }
                                }
                            }
                            // Visitor records get only an FKEmpInOut row, never a KqJLLS_temp row.
                            if (model.user_id.IndexOf("FK") >= 0)//访客模块
                            {
                                // Fallback for visitors with no photo or a failed photo save: the
                                // same guarded insert, with empty photo fields.
                                if (!jlWritten)//处理没有照片时，照片保存失败了也不影响主流程继续
                                {
                                    sql = "IF NOT exists(SELECT 8 FROM [" + mac.DBName + @"].dbo.[FKEmpInOut] WHERE Kaoqinhao='{5}' AND Checktime='{0}')
                                             begin
                                                INSERT INTO [" + mac.DBName + @"].dbo.FKEmpInOut(Checktime, Photopath, Photoname, EveryDay, MachineID, Kaoqinhao,  temperature,recordInOrOut)
                                                VALUES('{0}','{1}','{2}',{3},{4},'{5}',{6},{7})
                                            end";
                                    sql = string.Format(sql, SqlValue(model.recog_time), "", "", dt.ToString("yyyyMMdd"),
                                      mac.ID, SqlValue(model.user_id), model.temperature, mac.inout);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    jlWritten = true;
                                }
                            }
                            else
                            {
                                // Every non-visitor record lands here with or without a photo.
                                // photopath and photoname may carry values left from an earlier
                                // record, as noted where they are declared.
                                sql = @"insert into[" + mac.DBName + @"].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,temperature, Photopath, Photoname)
                                values ('{0}','{1}',0,'{8}',{2},{3},'{4}',{5},'{6}','{7}')";
                                sql = string.Format(sql, SqlValue(model.user_id), SqlValue(model.recog_time), mac.ID, mac.Area,
                                mac.machine_sn, model.temperature, photopath, SqlValue(photoname), nerifyCode);
                                DBUtility.DbHelperSQL.ExecuteSql(sql);
                            }

                            // Health records are handled as in site mode, but without the identity
                            // override, so the payload's own idCard and name are used.
                            AddHealth(mac, SiteAndAttendance, model);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 写入健康码核验记录
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="SiteAndAttendance"></param>
        /// <param name="model"></param>
        public static void AddHealth(LTPCache mac, string SiteAndAttendance, AcceptLogsItem model)
        {
            try
            {
                // Writes only when a health payload exists and its code is "1000"; anything else
                // is ignored without logging.
                if (model.healthInfo != null && model.healthInfo.code == "1000")//识别成功并且没有异常
                {
                    // md is a Model.MachineYzList holding the nucleic-acid and vaccine details.
                    // machineYzList is the writer built for this device and mode, and it receives
                    // md below.
                    Model.MachineYzList md = new Model.MachineYzList();
                    MachineYzList machineYzList = new MachineYzList(mac, SiteAndAttendance, DBUtility.Util.HRServerPhotoPath);
                    string status = model.healthInfo.qrCodeStatus;
                    // Maps qrCodeStatus: "00" to 身份证, "10" to 绿色健康卡, "01" and "11" to 电子通行证, and
                    // any other value, including null, to 其他.
                    EnumJKM enumJKM = status == "00" ? EnumJKM.身份证 :
                        status == "10" ? EnumJKM.绿色健康卡 :
                        status == "01" ? EnumJKM.电子通行证 :
                        status == "11" ? EnumJKM.电子通行证 :
                        EnumJKM.其他;

                    status = model.healthInfo.vaccinate;
                    md.vaccineStatus = status;
                    // nucleicAcidOrgan is always cleared; the payload carries no such field.
                    md.nucleicAcidOrgan = "";
                    status = model.healthInfo.nucleicStatus;
                    md.nucleicAcidTest = status;
                    long unixTimestamp = 0;
                    if (!string.IsNullOrWhiteSpace(model.healthInfo.nucleicDateTime))
                    {
                        // Failed parsing leaves the value 0, and then no time is set.
                        long.TryParse(model.healthInfo.nucleicDateTime, out unixTimestamp);
                    }
                    if (unixTimestamp > 0)
                    {
                        // The value is read as milliseconds and divided by 1000 to seconds, for
                        // example 1,700,000,000,000 becomes 1,700,000,000 before conversion.
                        var dt = DBUtility.Util.TicksToDateBySeconds(unixTimestamp / 1000);
                        md.nucleicAcidTime = dt;
                    }

                    //核酸时间如果健康码设备上传了这个值就以健康码设备的为准
                    if (!string.IsNullOrEmpty(model.healthInfo.nucleicDate)) md.nucleicAcidTime = DateTime.Parse(model.healthInfo.nucleicDate);
                    // Attached before AddJKM so the writer can store the nucleic and vaccine
                    // details with the check record.
                    machineYzList.modelAddHs = md;
                    EnumYzType enumYzType = EnumYzType.身份证核验;

                    // The kind of check comes from user_id: "qrCode" means a health-code scan,
                    // "IDCARD" means an ID card, and anything else means a face match against an
                    // ID.
                    if (model.user_id == "qrCode")
                    {
                        //健康码
                        enumYzType = EnumYzType.健康码;
                        machineYzList.AddJKM(enumYzType
                        , DateTime.Parse(model.recog_time)
                        , model.healthInfo.idCard
                        , model.healthInfo.name
                        , model.temperature
                        , true
                        , ""
                        , enumJKM
                        );
                    }
                    else if (model.user_id == "IDCARD")
                    {
                        // An IDCARD result without a photo is stored as 注册卡. One with a photo uses
                        // the AddJKM overload that takes the photo and an extra value of 1.
                        if (string.IsNullOrWhiteSpace(model.photoes))
                        {
                            enumYzType = EnumYzType.注册卡;
                            //注册卡
                            machineYzList.AddJKM(enumYzType
                                , DateTime.Parse(model.recog_time)
                                , model.healthInfo.idCard
                                , model.healthInfo.name
                                , model.temperature
                                , true
                                , ""
                                , enumJKM
                                );
                        }
                        else
                        {
                            enumYzType = EnumYzType.二代证验证;
                            //二代证核验
                            machineYzList.AddJKM(enumYzType
                                , DateTime.Parse(model.recog_time)
                                , model.healthInfo.idCard
                                , model.healthInfo.name
                                , model.temperature
                                , true
                                , ""
                                , model.photoes
                                , 1
                                , enumJKM
                                );
                        }
                    }
                    else
                    {
                        // Face-match results pass the photo in the slot where the other branches
                        // pass "".
                        enumYzType = EnumYzType.身份证核验;
                        machineYzList.AddJKM(enumYzType
                        , DateTime.Parse(model.recog_time)
                        , model.healthInfo.idCard
                        , model.healthInfo.name
                        , model.temperature
                        , true
                        , model.photoes
                        , enumJKM
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad recog_time or nucleicDate, is logged with its stack
                // trace and swallowed, so attendance writing continues.
                LogManage.WriteLog(Model.AccessLog.AllLogType.系统日志.ToString(), string.Format("设备sn:{0}健康码写入异常：{1}"
                    , model.sn, ex.Message + ex.StackTrace), mac.DBName);
            }
        }

        /// <summary>
        /// Turns a saved photo's disk path into a URL under BSUrl. Example: "D:\photoes\day\a.JPEG"
        /// gives prefix "D" and tail "photoes\day\a.JPEG", so the result is BSUrl +
        /// "/Dphotoes/day/a.JPEG".
        /// </summary>
        public static string GetBsPhotoUrl(string fullPath)
        {
            string imagUrl = "";

            try
            {
                // Text before the first ':', usually the drive letter. With no ':' in the path,
                // Substring throws and the method returns "".
                string http = fullPath.Substring(0, fullPath.IndexOf(':'));
                // When "\photoes" is missing, i is -1 and the whole path becomes the tail.
                int i = fullPath.IndexOf(@"\photoes");
                string filename = fullPath.Substring(i + 1, fullPath.Length - i - 1);
                string fileFullPath = http + filename.Replace(@"\", @"/");
                imagUrl = DBUtility.Util.BSUrl + "/" + fileFullPath;
            }
            catch (Exception ex)
            {
            }

            return imagUrl;
        }
        /// <summary>
        /// 当前人员是否处于请假状态
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="CheckTime"></param>
        /// <returns></returns>
        static bool ValidHasQJ(LTPCache mac, string Kaoqinhao, DateTime CheckTime)
        {
            // Stays false when the badge matches no employee or the check throws, so such people
            // are treated as not on leave.
            bool isLeave = false;//有值表示业务上需要忽略的记录
            bool isVisitor = false;//是否为访客
            string EmpId = "";
            string Gonghao = "";
            string Shenfenzheng = "";
            string Name = "";
            string ttsModContent = "";
            string displayModContent = "";

            try
            {
                // The employee id comes back as text and is parsed to int only when present.
                EmpInfo.GetEmpByKaoqinhao(mac, Kaoqinhao, ref EmpId, ref Gonghao, ref Shenfenzheng, ref Name, ref isVisitor);
                if (!string.IsNullOrEmpty(EmpId))
                {
                    // The leave rules set isLeave by ref. The text outputs are not used here.
                    KqJiaQinList.DealKqJiaQinList(mac, int.Parse(EmpId), CheckTime, ref ttsModContent, ref displayModContent, ref isLeave);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【ValidHasQJ】考勤号{0}判断请假异常，异常信息如下：{1}", Kaoqinhao, ex.Message), mac.DBName);
            }
            return isLeave;
        }

        /// <summary>
        /// 转义写入SQL文本的值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlValue(string value)
        {
            // Doubles each single quote so the value can sit inside '...' in the built SQL. A null
            // passes through, and string.Format renders it as empty text.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
