/*
 * Handles the JSON messages that devices send over a websocket. DevHeart reads the method name and
 * hands the message to one handler, which may fill the ref retJson reply. Every handler first
 * looks the device up with DAL.cache.GetCache using params.DeviceId, and a null result means the
 * device is not registered. Requests the device starts (registerDevice, heartBeat, uploadRecords,
 * getPersonsById) get a serialized reply. Answers to server commands only update the
 * MachineOperComm row whose ID is the req_id, through Updata. SQL goes either to shared tables
 * filtered by area or to tables prefixed by DBNameStr, depending on Util.SiteAndAttendance.
 */
using DAL.Ralsatia;
using Model;
using Model.Ralsatia;
using System;
using System.Collections.Generic;
using DBUtility;

namespace BLL.Ralsatia
{
    using AccessLog = Model.AccessLog;
    /// <summary>
    /// All members are static and keep no state of their own; shared state lives in DAL.cache,
    /// DAL.Ralsatia.EmpInfoList.dicEmp and the database tables the handlers update.
    /// </summary>
    public class DevRequest
    {

        /// <summary>
        /// 处理设备主动发起请求。
        /// </summary>
        public static void DevHeart(string userMsg, ref string retJson)
        {
            string method = "";
            // Cleared first, so a handler that writes no reply (pushPerson, pushGetAllPersonID,
            // loadPersonInfo and others) and an unmatched method name both leave an empty string.
            retJson = "";
            Model.Ralsatia.BisenCmd Jmethod = new Model.Ralsatia.BisenCmd();

            // A first parse failure is rethrown unless the raw text contains uploadRecords
            // somewhere after its first character; because the test is IndexOf > 0, a match at
            // position 0 does not count.
            try
            {
                Jmethod = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.BisenCmd>(userMsg);
            }
            catch (Exception ex)
            {
                //对于 uploadRecords 的特殊处理
                if (userMsg.IndexOf("uploadRecords") > 0)
                {
                    // Appends a fixed suffix of a closing quote, brackets and braces, then retries
                    // the parse once; if that also fails the second exception goes to the caller.
                    // The patched text is what gets logged and what uploadRecords parses again.
                    userMsg += "\"}]}}";
                    try
                    {
                        Jmethod = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.BisenCmd>(userMsg);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                else
                {
                    throw ex;
                }
            }
            // Only the method field is used here; each handler parses userMsg again into its own
            // model type.
            method = Jmethod.method;
            LogManage.WriteLog11("websocket 接收的JSON", userMsg);
            // Names are matched case-sensitively; a name with no matching case, or a null method,
            // does nothing and leaves retJson empty.
            switch (method)
            {
                // test only writes a log line and sends no reply.
                case "test":
                    LogManage.WriteLog11("websocket数据接收", "websocket运行正常");
                    break;
                //设备注册
                case "registerDevice":
                    DevRegist(userMsg, ref retJson);
                    break;
                //设备心跳
                case "heartBeat":
                    Heartbeat(userMsg, ref retJson);
                    break;
                case "pushChangePersons":
                    pushChangePersons(userMsg, ref retJson);
                    break;
                case "pushPerson":
                    pushPerson(userMsg, ref retJson);
                    break;
                case "pushGetAllPersonID":
                    pushGetAllPersonID(userMsg, ref retJson);
                    break;
                case "pushRebootDevice":
                    pushRebootDevice(userMsg, ref retJson);
                    break;
                case "uploadRecords":
                    uploadRecords(userMsg, ref retJson);
                    break;
                case "getPersonsById":
                    getPersonsById(userMsg, ref retJson);
                    break;
                case "loadPersonInfo":
                    loadPersonInfo(userMsg, ref retJson);
                    break;

            }
        }

        /// <summary>
        /// 接收识别记录并进行处理
        /// </summary>
        public static void uploadRecords(string json, ref string retJson)
        {
            Model.Ralsatia.uploadRecords.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.uploadRecords.Root>(json);
            Model.Ralsatia.uploadRecords_back rev = new Model.Ralsatia.uploadRecords_back();
            rev.req_id = root.req_id;
            rev.method = root.method;
            //************验证设备*******
            LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
            // For an unknown device the records are not stored, and the reply is still Success
            // with result 0 (else branch).
            if (mac != null)
            {
                if (root.@params != null && root.@params.Records != null && root.@params.Records.Count > 0)
                {
                    Model.Ralsatia.uploadRecords.Records Record = null;
                    string strMsg = "";
                    //*********遍历记录
                    for (int i = 0; i < root.@params.Records.Count; i++)
                    {
                        // Each record has its own try block, so a record that throws is logged and
                        // the loop moves on to the next one. The whole reply then carries result
                        // 1, even though the other records were stored.
                        try
                        {
                            strMsg = "";
                            Record = root.@params.Records[i];
                            // RecordTime is converted by Util.GetTime and then passed to
                            // KqJLUpload.AddJL. AddJL also receives the cached device, the person
                            // fields, the picture and the configured mode and photo path, and it
                            // fills strMsg. strMsg is reset for each record.
                            DateTime Ctime = DBUtility.Util.GetTime(Record.RecordTime);
                            //***********添加考勤记录***************
                            KqJLUpload.AddJL(mac, 0, "", Record.PersonName, Record.PersonID, Record.RecordPicture, Ctime, DBUtility.Util.SiteAndAttendance, DBUtility.Util.HRServerPhotoPath, "", ref strMsg);
                        }
                        catch (Exception ex)
                        {
                            rev.result = 1;
                            rev.errMsg = "识别记录写入失败";
                            LogManage.WriteLog11("识别记录写入异常 ", ex.Message + ex.StackTrace);
                        }
                        finally
                        {

                        }
                    }
                }

                // errMsg becomes Success only when no record failed; with three records where one
                // throws, result is 1 and errMsg stays 识别记录写入失败.
                if (rev.result == 0) rev.errMsg = "Success";
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
            }
            else
            {
                rev.errMsg = "Success";
                rev.result = 0;
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
            }
        }


        /// <summary>
        /// 设备注册
        /// </summary>
        public static void DevRegist(string json, ref string retJson)
        {
            Model.Ralsatia.registerDevice.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.registerDevice.Root>(json);
            Model.Ralsatia.registerDevice_Back.Root rev = new Model.Ralsatia.registerDevice_Back.Root();
            rev.req_id = root.req_id;
            rev.method = root.method;
            //******************验证设备注册*******//
            LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
            // The reply is serialized before the Machines update, so a database error there is
            // only logged and never changes what the device receives.
            if (mac != null)
            {
                //处理设备时间与实际时间差
                MacTime.AddMacTime(mac);
                //获取数据库时间
                KqJLDeal.AddDBTime(mac);

                //注册成功
                rev.errMsg = "Success";
                rev.result = 0;
                // Timestamp is the server's current time from Util.GetTimeStamp(DateTime.Now,
                // false). An unregistered device gets the same Success reply (else branch), but no
                // time or database updates.
                rev.@params.Timestamp = DBUtility.Util.GetTimeStamp(DateTime.Now, false);
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);

                //数据库中修改设备信息
                try
                {
                    string sql = "";
                    // edition joins product type, product name, firmware version and firmware date
                    // with dots, after removing hyphens from the date. For example, T, N, V and
                    // 1-2 give T.N.V.12. A null DeviceVerDate throws on Replace and ends in the
                    // catch below.
                    string edition = string.Format("{0}.{1}.{2}.{3}",
                        root.@params.ProdType, //【ProdType】[string]：设备的产品类型。
                        root.@params.ProdName, //【ProdName】[string]：设备的产品名称。
                        root.@params.DeviceVersion, //【DeviceVersion】[string]：设备的固件版本(具体到日期)。
                        root.@params.DeviceVerDate.Replace("-", ""));
                    // SiteAndAttendance "1" updates the shared Machines table filtered by serial
                    // and by Area equal to the cached DeptID. Any other value updates the device's
                    // own database through the DBNameStr prefix. CNTTimes takes the database
                    // server's clock via getdate().
                    if (DBUtility.Util.SiteAndAttendance == "1")
                    {
                        sql = string.Format("UPDATE Machines SET edition='{0}',CNTTimes=getdate() WHERE machine_sn='{1}' and Area='{2}'", SqlText(edition), mac.machine_sn, mac.DeptID);
                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                    }
                    else
                    {
                        sql = string.Format("UPDATE {0}Machines SET edition='{1}',CNTTimes=getdate() WHERE machine_sn='{2}'", mac.DBNameStr, SqlText(edition), mac.machine_sn);
                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                    }

                }
                catch (Exception ex)
                {
                    LogManage.WriteLog11("DevRequest DevRegist 设备注册写入设备信息处理异常1 ", ex.Message + ex.StackTrace);

                }
                finally
                {

                }
            }
            else
            {
                rev.errMsg = "Success";
                rev.result = 0;
                rev.@params.Timestamp = DBUtility.Util.GetTimeStamp(DateTime.Now, false);
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
            }
        }
        /// <summary>
        /// 心跳
        /// </summary>
        public static void Heartbeat(string json, ref string retJson)
        {
            Model.Ralsatia.Heartbeat.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.Heartbeat.Root>(json);
            Model.Ralsatia.Heartbeat_back.Root rev = new Model.Ralsatia.Heartbeat_back.Root();
            rev.req_id = root.req_id;
            rev.method = root.method;
            //***************心跳***********
            LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
            if (mac != null)
            {
                //处理设备时间与实际时间差
                MacTime.AddMacTime(mac);
                //获取数据库时间
                KqJLDeal.AddDBTime(mac);

                // The GetRequest queries are tried in a fixed order, and the first non-blank JSON
                // becomes the reply, so at most one of them reaches the device per heartbeat.
                // Reordering these calls changes which one wins. GetDeleteAll is queried both
                // third and last.
                DAL.Ralsatia.GetRequest request = new DAL.Ralsatia.GetRequest(mac);
                retJson = request.GetStartdev(mac.machine_sn);
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetdevTime(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDeleteAll(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDeleteallemps(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDeleteempsItem(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetAddempsItemNew(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDevsUser(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDownjl(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetOpenDoor(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDevsInform(mac.machine_sn);
                }
                if (string.IsNullOrWhiteSpace(retJson))
                {
                    retJson = request.GetDeleteAll(mac.machine_sn);
                }
                // Results shorter than five characters also count as empty and are replaced by the
                // plain Success reply with the server timestamp. For example, a returned {}
                // (length 2) becomes the default heartbeat reply.
                if (string.IsNullOrWhiteSpace(retJson) || retJson.Length < 5)
                {
                    rev.errMsg = "Success";
                    rev.result = 0;
                    rev.@params.Timestamp = DBUtility.Util.GetTimeStamp(DateTime.Now, false);
                    retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
                }
            }
            else
            {
                rev.errMsg = "Success";
                rev.result = 0;
                rev.@params.Timestamp = DBUtility.Util.GetTimeStamp(DateTime.Now, false);
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
            }
        }

        /// <summary>
        /// 获取设备人员ID
        /// </summary>
        public static void pushGetAllPersonID(string json, ref string retJson)
        {
            //**********转实体类*************
            Model.Ralsatia.pushGetAllPersonID_Back.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.pushGetAllPersonID_Back.Root>(json);

            //*********设备验证********
            LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
            // The message is the device's answer to a server command: req_id is the
            // MachineOperComm row ID, and result 0 means success. Nothing is written to retJson,
            // so no reply goes back, and an unknown device is only logged.
            if (mac != null)
            {
                int comid = root.req_id;
                if (root.result == 0)
                {
                    //将数据写入到表MachineEmp里
                    string sql = "";
                    //判断读取是否为空，为空且之前有数据则删除设备存储的考勤机人员
                    if (root.@params != null)
                    {
                        // A PersonIDCount above zero with a list present replaces the stored list.
                        // Otherwise (count 0 or no list), the stored rows are deleted and
                        // usercount is set to 0. A null params skips both, and the command is
                        // still marked successful.
                        if (root.@params.PersonIDCount > 0 && root.@params.PersonIDs != null)
                        {
                            for (int i = 0; i < root.@params.PersonIDs.Count; i++)
                            {
                                try
                                {
                                    // Clearing the table and updating usercount happen only with
                                    // the first ID, inside that ID's try block. If the delete
                                    // throws, the first ID is not inserted, while later IDs still
                                    // are. usercount takes the count the device reported, not the
                                    // number of rows inserted.
                                    if (i == 0)
                                    {
                                        if (DBUtility.Util.SiteAndAttendance == "1")
                                        {
                                            sql = string.Format("DELETE {2}MachineEmp WHERE machine_sn='{0}' AND DeptID={1}  ", mac.machine_sn, mac.DeptID, mac.DBNameStr);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            //同时更新设备信息
                                            sql = string.Format("UPDATE Machines SET usercount='{0}' WHERE machine_sn='{1}' and Area='{2}'", root.@params.PersonIDCount, mac.machine_sn, mac.DeptID);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        }
                                        else
                                        {
                                            sql = string.Format("DELETE {1}MachineEmp WHERE machine_sn='{0}'  ", mac.machine_sn, mac.DBNameStr);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            //同时更新设备信息
                                            sql = string.Format("UPDATE {0}Machines SET usercount='{1}' WHERE machine_sn='{2}'", mac.DBNameStr, root.@params.PersonIDCount, mac.machine_sn);
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        }
                                    }
                                    // Each ID is inserted with an empty name, the current server
                                    // time, 未知 for IC and IdCard, hasface -1 and the command ID in
                                    // comid. Site mode also stores DeptID, and per-database mode
                                    // stores an empty face_template.
                                    if (DBUtility.Util.SiteAndAttendance == "1")
                                    {
                                        string sqlFormat = @"INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface,comid) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8})";
                                        sql = string.Format(sqlFormat, mac.machine_sn, SqlText(root.@params.PersonIDs[i]), "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知", "未知", mac.DeptID, -1, root.req_id);
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    }
                                    else
                                    {
                                        string sqlFormat = @" INSERT INTO {6}MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface,comid,face_template) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{7}',{8},'{9}')";
                                        sql = string.Format(sqlFormat, mac.machine_sn, SqlText(root.@params.PersonIDs[i]), "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知", "未知", mac.DBNameStr, -1, root.req_id, "");
                                        DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    LogManage.WriteLog11("DevRequest pushGetAllPersonID 设备人员信息处理异常1 ", ex.Message + ex.StackTrace);

                                }
                                finally
                                {

                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                if (DBUtility.Util.SiteAndAttendance == "1")
                                {
                                    sql = string.Format("DELETE {2}MachineEmp WHERE machine_sn='{0}' AND DeptID={1}  ", mac.machine_sn, mac.DeptID, mac.DBNameStr);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    //同时更新设备信息
                                    sql = string.Format("UPDATE Machines SET usercount='{0}' WHERE machine_sn='{1}' and Area='{2}'", 0, mac.machine_sn, mac.DeptID);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                }
                                else
                                {
                                    sql = string.Format("DELETE {1}MachineEmp WHERE machine_sn='{0}'  ", mac.machine_sn, mac.DBNameStr);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                    //同时更新设备信息
                                    sql = string.Format("UPDATE {0}Machines SET usercount='{1}' WHERE machine_sn='{2}'", mac.DBNameStr, 0, mac.machine_sn);
                                    DBUtility.DbHelperSQL.ExecuteSql(sql);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogManage.WriteLog11("DevRequest pushGetAllPersonID 设备人员信息处理异常2 ", ex.Message + ex.StackTrace);

                            }
                            finally
                            {

                            }
                        }
                    }

                    // The command gets OperSing 1 even when some inserts failed, because those
                    // failures are only logged.
                    Updata(1, comid, "执行成功", mac);
                }
                else
                {
                    Updata(-100, comid, root.errMsg, mac);
                }

            }
            else
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushGetAllPersonID-设备[{0}]人员变更处理失败:设备不存在,Json:{1} ", root.@params.DeviceId, json));
            }
        }
        /// <summary>
        /// 设备人员变更
        /// </summary>
        public static void pushChangePersons(string json, ref string retJson)
        {
            Model.Ralsatia.Heartbeat.Root_pushChangePersons root = null;
            string deviceId = "";
            // Any exception, including a missing params object, is caught and logged with the
            // device ID known so far, which is empty if parsing failed.
            try
            {
                root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.Heartbeat.Root_pushChangePersons>(json);
                deviceId = root.@params.DeviceId;
                LTPCache mac = DAL.cache.GetCache(deviceId);
                if (mac != null)
                {
                    int comid = root.req_id;
                    if (root.result == 0)
                    {
                        // Only Progress exactly 100 completes the command. Any other value sets
                        // OperSing 100 with an in-progress remark, and later messages update the
                        // row again. On completion, the cached entry for this command is removed
                        // from EmpInfoList.dicEmp under DBName|comid, for example db1|42.
                        if (root.@params.Progress == 100)
                        {
                            Updata(1, comid, "执行成功", mac);

                            DAL.Ralsatia.EmpInfoList.dicEmp.Remove(string.Format("{0}|{1}", mac.DBName, comid));
                        }
                        else
                        {
                            Updata(100, comid, "上传中请稍后", mac);
                        }

                    }
                    else
                    {
                        Updata(-100, comid, root.errMsg, mac);
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushChangePersons-设备[{0}]人员变更处理失败,Json:{1} ", deviceId, json));
                    }

                }
                else
                {
                    LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushChangePersons-设备[{0}]人员变更处理失败:设备不存在,Json:{1} ", deviceId, json));
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushChangePersons-设备[{0}]人员变更处理异常:{1},Json:{2} ", deviceId, ex.Message + ex.StackTrace, json));
            }
            finally
            {

            }
        }
        /// <summary>
        /// 设备下发人员记录返回 pushPerson
        /// </summary>
        public static void pushPerson(string json, ref string retJson)
        {
            Model.Ralsatia.Heartbeat.Root_Back root = null;
            string deviceId = "";
            try
            {
                root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.Heartbeat.Root_Back>(json);
                deviceId = root.@params.DeviceId;
                LTPCache mac = DAL.cache.GetCache(deviceId);
                if (mac != null)
                {
                    int comid = root.req_id;
                    // OperSing becomes 1 on success, or -100 with the device's errMsg as remark on
                    // failure; retJson is left empty, so no reply is sent.
                    if (root.result == 0)
                    {
                        Updata(1, comid, "执行成功", mac);
                    }
                    else
                    {
                        Updata(-100, comid, root.errMsg, mac);
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]下发人员处理失败,Json:{1} ", deviceId, json));
                    }

                }
                else
                {
                    LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]下发人员处理失败:设备不存在,Json:{1} ", deviceId, json));
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]下发人员处理异常:{1},Json:{2} ", deviceId, ex.Message + ex.StackTrace, json));
            }
            finally
            {

            }
        }
        /// <summary>
        /// 设备重启
        /// </summary>
        public static void pushRebootDevice(string json, ref string retJson)
        {
            Model.Ralsatia.Heartbeat.Root_Back root = null;
            string deviceId = "";
            try
            {
                root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.Heartbeat.Root_Back>(json);
                deviceId = root.@params.DeviceId;
                LTPCache mac = DAL.cache.GetCache(deviceId);
                // Same pattern as pushPerson: only the command row keyed by req_id changes, and
                // retJson stays empty.
                if (mac != null)
                {
                    int comid = root.req_id;
                    if (root.result == 0)
                    {
                        Updata(1, comid, "执行成功", mac);
                    }
                    else
                    {
                        Updata(-100, comid, root.errMsg, mac);
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]重启命令处理失败,Json:{1} ", deviceId, json));
                    }

                }
                else
                {
                    LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]重启命令处理失败:设备不存在,Json:{1} ", deviceId, json));
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-pushRebootDevice-设备[{0}]重启命令处理异常:{1},Json:{2} ", deviceId, ex.Message + ex.StackTrace, json));
            }
            finally
            {

            }
        }
        //更新指令状态
        public static void Updata(int newOperSing, int comid, string remark, Model.LTPCache mac)
        {
            // Failures are only logged, so callers never learn whether the row changed; a comid
            // that matches no ID updates nothing.
            try
            {
                if (remark == null) remark = "";
                // Single quotes are removed rather than escaped, so a remark it's is stored as
                // its. OperTime is the web server's local time as yyyy-MM-dd HH:mm:ss. The
                // DBNameStr prefix sends the update to the device's own database.
                string sql = string.Format("UPDATE  {4}MachineOperComm SET OperSing={0},remark='{1}',OperTime='{2}' WHERE  ID={3}", newOperSing, remark.Replace("'", ""), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), comid, mac.DBNameStr);
                DBUtility.DbHelperSQL.ExecuteSql(sql);

            }
            catch (Exception ex)
            {
                LogManage.WriteLog11("DevRequest Updata更新指令状态异常 ", ex.Message + ex.StackTrace);
            }
            finally { }
        }


        /// <summary>
        /// 根据设备人员ID获取人员信息
        /// </summary>
        public static void getPersonsById(string json, ref string retJson)
        {
            string deviceId = "";
            try
            {
                //**********转实体类*************
                Model.Ralsatia.getPersonsById.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.getPersonsById.Root>(json);
                Model.Ralsatia.getPersonsById_back.Root rev = new Model.Ralsatia.getPersonsById_back.Root();
                //赋值固定值
                rev.req_id = root.req_id; //【req_id】[int]：本次请求目前在设备端的序号
                rev.method = root.method; //【method】[string]：服务器发起的请求方法名称
                deviceId = root.@params.DeviceId;

                //已登记设备验证
                LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
                // Result codes for this handler: 99 unknown device, 98 empty Persons list, 97
                // person not in cache, 0 success.
                if (mac != null)
                {
                    // Only the first entry of Persons is looked up; further IDs are ignored, and
                    // PersonCount is 1 on success.
                    if (root.@params.Persons.Count > 0)
                    {
                        Model.Ralsatia.getPersonsById.Persons Per = root.@params.Persons[0];
                        rev.@params = new Model.Ralsatia.getPersonsById_back.Params();
                        // The person cache is keyed per database: DBName db1 and PersonID 1001
                        // give db1|1001, so the same ID in another database is a separate entry.
                        string empKey = string.Format("{0}|{1}", mac.DBName, Per.PersonID);
                        Model.Ralsatia.BasePersons person = DAL.cache.GetCacheEmp(empKey, null);

                        if (person == null)
                        {
                            //没有人员信息
                            rev.errMsg = "无有效人员信息";
                            rev.result = 97;
                            LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-getPersonsById-设备[{0}]按照人员ID获取人员信息处理失败:无有效人员信息,Json:{1} ", deviceId, json));
                        }
                        else
                        {
                            //赋值成功
                            rev.req_id = root.req_id; //【req_id】[int]：本次请求目前在设备端的序号
                            rev.@params.PersonCount = 1; //【PersonCount】[int]：已经保存到设备的入库人员列表中的人员总数量
                            rev.@params.Persons = new List<BasePersons>();
                            rev.@params.Persons.Add(person);
                            //成功返回
                            rev.errMsg = "Success";
                            rev.result = 0;
                        }
                    }
                    else
                    {
                        rev.errMsg = "无有效人员ID";
                        rev.result = 98;
                        //日志:无有效人员ID
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-getPersonsById-设备[{0}]按照人员ID获取人员信息处理失败:无有效人员ID,Json:{1} ", deviceId, json));
                    }

                }
                else
                {
                    rev.errMsg = "无此设备";
                    rev.result = 99;
                    //日志:无此设备
                    LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-getPersonsById-设备[{0}]按照人员ID获取人员信息处理失败:无此设备,Json:{1} ", deviceId, json));

                }
                // Every path that does not throw reaches this line, so the device gets a reply
                // even for 97, 98 or 99. If anything above throws, the catch only logs, and
                // retJson keeps its earlier value, which is empty when called from DevHeart.
                retJson = Newtonsoft.Json.JsonConvert.SerializeObject(rev);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-getPersonsById-设备[{0}]按照人员ID获取人员信息异常:{1},Json:{2} ", deviceId, ex.Message + ex.StackTrace, json));
            }
            finally
            {

            }
        }
        /// <summary>
        /// 设备上传人员返回方法-loadPersonInfo
        /// </summary>
        public static void loadPersonInfo(string json, ref string retJson)
        {
            // This method writes nothing to retJson. The outcome is recorded only as the command
            // remark in MachineOperComm and as a person status through
            // DAL.cache.GetCacheEmpStatus.
            string deviceId = "";
            try
            {
                //**********转实体类*************
                Model.Ralsatia.loadPersonInfo_Back.Root root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Ralsatia.loadPersonInfo_Back.Root>(json);
                deviceId = root.@params.DeviceId;
                LTPCache mac = DAL.cache.GetCache(root.@params.DeviceId);
                if (mac != null)
                {
                    // Result 0 with a non-blank PersonID sets the remark 人员已存在 and status 2 for
                    // that person on this device. Result 200 with errMsg 人员不存在 finds the person by
                    // command ID. Any other case sets status 1 for the PersonID carried in the
                    // message.
                    if (root.result == 0 && root.@params.Person != null && !string.IsNullOrWhiteSpace(root.@params.Person.PersonID))
                    {
                        Updata(root.req_id, "人员已存在", mac);
                        DAL.cache.GetCacheEmpStatus(root.@params.DeviceId, root.@params.Person.PersonID, 2);
                    }
                    else if (root.result == 200 && root.errMsg == "人员不存在")
                    {
                        Updata(root.req_id, "人员不存在", mac);
                        // The person ID is taken from the cache by device ID and req_id; a blank
                        // result means no match, and no status changes.
                        string personId = DAL.cache.GetCacheEmpComid(deviceId, root.req_id, "");
                        if (!string.IsNullOrWhiteSpace(personId))
                        {
                            DAL.cache.GetCacheEmpStatus(deviceId, personId, 1);
                        }
                        root.errMsg = "无有效人员";
                        root.result = 98;
                        //日志:无有效人员ID
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-loadPersonInfo-设备[{0}]按照人员ID获取人员信息处理失败:无有效人员ID,Json:{1} ", deviceId, json));
                    }
                    else
                    {
                        Updata(root.req_id, "人员不存在", mac);
                        // If Person is null here, the access throws after the remark was already
                        // written, and the catch below only logs it.
                        DAL.cache.GetCacheEmpStatus(root.@params.DeviceId, root.@params.Person.PersonID, 1);
                        root.errMsg = "无有效人员";
                        root.result = 98;
                        //日志:无有效人员ID
                        LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-loadPersonInfo-设备[{0}]按照人员ID获取人员信息处理失败:无有效人员ID,Json:{1} ", deviceId, json));
                    }
                }
                else
                {
                    root.errMsg = "无此设备";
                    root.result = 99;
                    //日志:无此设备
                    LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-loadPersonInfo-设备[{0}]按照人员ID获取人员信息处理失败:无此设备,Json:{1} ", deviceId, json));

                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog11(AccessLog.AllLogType.KqJLOper.ToString(), string.Format("DevRequest-loadPersonInfo-设备[{0}]按照人员ID获取人员信息异常:{1},Json:{2} ", deviceId, ex.Message + ex.StackTrace, json));
            }
            finally
            {

            }
        }
        //更新指令状态
        public static void Updata(int comid, string remark, Model.LTPCache mac)
        {
            // Overload that changes only remark and OperTime and leaves OperSing as it was;
            // loadPersonInfo uses it. Quotes are stripped and errors are logged in the same way as
            // in the four-argument version.
            try
            {
                if (remark == null) remark = "";
                string sql = string.Format("UPDATE  {3}MachineOperComm SET remark='{0}',OperTime='{1}' WHERE  ID={2}", remark.Replace("'", ""), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), comid, mac.DBNameStr);
                DBUtility.DbHelperSQL.ExecuteSql(sql);

            }
            catch (Exception ex)
            {
                LogManage.WriteLog11("DevRequest Updata人员设备状态异常 ", ex.Message + ex.StackTrace);
            }
            finally { }
        }

        //转义SQL字符串中的单引号
        private static string SqlText(object value)
        {
            // Convert.ToString turns a null object into an empty string, and each single quote is
            // doubled so the value stays inside a SQL literal: O'Neil becomes O''Neil.
            return Convert.ToString(value).Replace("'", "''");
        }

    }
}
