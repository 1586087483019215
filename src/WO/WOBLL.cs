/*
 * Keeps the local SQL Server records of face devices (Machines rows with devType 110) and of
 * people (EmpInfo) in step with the WO HTTP platform, and runs queued device commands from
 * MachineOperComm against it. Each push pass first makes sure its tracking columns exist through
 * CreateUPCol. It then selects the rows that UP_Status_WO, UP_Time_WO and ModifyTime mark as
 * pending, calls the platform through PostData or GetData with the instance token, and writes the
 * outcome back as a new status, timestamp, guid or error count. SiteAndAttendance picks the schema
 * variant: mode "1" reads dbo tables and photo files under photoPath, while the other modes read
 * tables prefixed by dbName and photo bytes from RsEmpPhoto. The token, the per-person platform
 * queries and the device list are held in DataCache for hours or minutes. SendMacCommand starts
 * one thread per device to work through that device's pending commands, and each command is closed
 * by Updata.
 */
using DBUtility;
using LTP.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BLL.WO
{
    /// <summary>
    /// An instance holds the credentials, the mode and the database prefix that the calls below
    /// build into their URLs and SQL. The push passes and the command handlers share its token
    /// field, and GetAllCommand also stores the current device on it.
    /// </summary>
    public class WOBLL
    {
        /// <summary>
        /// yf_AppKey and yf_AppSecret feed the signature in GenSign; yf_AppKey is also sent as the
        /// appKey header when a token is requested.
        /// </summary>
        string yf_AppKey;
        string yf_AppSecret;
        /// <summary>
        /// yf_AppId is the path segment that follows /v1/ in the platform URLs built in this class.
        /// </summary>
        string yf_AppId;
        /// <summary>
        /// Root folder for photo files in mode "1"; PushEmpPhoto joins it with the relative path
        /// stored in EmpPhotoNow.
        /// </summary>
        string photoPath;
        /// <summary>
        /// Mode string compared against "1", "2", "3" and "4". It decides which SQL variant, table
        /// prefix and photo source each method uses; mode "1" works on dbo tables without the
        /// dbName prefix.
        /// </summary>
        string SiteAndAttendance;
        /// <summary>
        /// Sent as the token header by PostData and GetData callers. An empty value makes the push
        /// passes throw their token error before the loop. A reply message that mentions token can
        /// replace it through GenToken(true) partway through a pass.
        /// </summary>
        public string token = "";
        /// <summary>
        /// Either empty, which leaves table names unqualified, or "[name].dbo.", so it can be
        /// placed directly in front of a table name in the SQL text, e.g. "[name].dbo.Machines".
        /// </summary>
        private string dbName = "";
        //数据库描述 针对Model.LTPCache使用
        private string dbNameDesc = "";
        /// <summary>
        /// Table names handed to CreateUPCol, which adds the tracking columns to Machines and
        /// EmpInfo under these names.
        /// </summary>
        private string Machines = "Machines";
        private string EmpInfo = "EmpInfo";
        /// <summary>
        /// Device row most recently passed to GetAllCommand; the mode "1" command query reads its
        /// DeptID.
        /// </summary>
        Model.LTPCache LTPCacheInfo = null;
        //私有服务器
        public WOBLL(string _yf_AppKey, string _yf_AppSecret, string _yf_AppId, string _photoPath, string _SiteAndAttendance)
        {
            this.yf_AppKey = _yf_AppKey;
            this.yf_AppSecret = _yf_AppSecret;
            this.yf_AppId = _yf_AppId;
            this.photoPath = _photoPath;
            this.SiteAndAttendance = _SiteAndAttendance;
            // Building this instance obtains a token, from the shared cache when GenToken finds
            // one there and otherwise by an auth request. If that fails the token stays empty, and
            // every push pass then throws its token error into its own catch.
            this.token = GenToken(false);
        }
        //公共服务器
        public WOBLL(string _yf_AppKey, string _yf_AppSecret, string _yf_AppId, string _photoPath, string _SiteAndAttendance
            , string _dbName, string _token)
        {
            this.yf_AppKey = _yf_AppKey;
            this.yf_AppSecret = _yf_AppSecret;
            this.yf_AppId = _yf_AppId;
            this.photoPath = _photoPath;
            this.SiteAndAttendance = _SiteAndAttendance;
            // An empty database name leaves dbName and dbNameDesc empty. SQL then targets the
            // connection's default database, and log entries and cache keys carry no database
            // suffix.
            if (_dbName != "")
            {
                this.dbName = string.Format("[{0}].dbo.", _dbName);
                this.dbNameDesc = _dbName;
            }
            // The caller supplies the token, so no auth request is made here; an empty token makes
            // the push passes fail before they contact the platform.
            this.token = _token;
        }
        /// <summary>
        /// Doubles single quotes so that a value can sit inside a '...' SQL literal, e.g. ab'c
        /// becomes ab''c. A null value becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Writes the device's new sync status and stamps the upload-time column with the server
        /// clock; the column names come from CreateUPCol. The later selections compare ModifyTime
        /// against this stamp, so a row that is not edited again drops out of the update pass after
        /// this call.
        /// </summary>
        private void PushDevicStausUpdate(string rID, int status, string col_status, string col_updatetime)
        {
            string sql = string.Format(" update {4}Machines set {0}={1},{2}=getdate() where ID={3} ", col_status, status, col_updatetime, rID, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }
        /// <summary>
        /// Like PushDevicStausUpdate, but also sets ModifyTime one hour past the new upload time so
        /// that ModifyTime &gt; UP_Time holds. For example, an upload stamped at 10:00 gets
        /// ModifyTime 11:00, and the update pass, which takes status 0 or 1, selects the row again.
        /// Status -1 rows are picked up by the add pass whatever the times are.
        /// </summary>
        private void PushDevicStausUpdateAndTime(string rID, int status, string col_status, string col_updatetime)
        {
            string sql = string.Format(" update {4}Machines set {0}={1},{2}=getdate(),ModifyTime=DATEADD(HOUR,1,getdate()) where ID={3} ", col_status, status, col_updatetime, rID, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }
        /// <summary>
        /// Records the time of platform contact for the device matched by serial. It is called
        /// after a successful add or update, and by GetDevicOnline when the platform reports the
        /// device online.
        /// </summary>
        private void PushCNTTimes(string rSn)
        {
            string sql = string.Format(" update {1}Machines set CNTTimes=getdate() where machine_sn='{0}' ", EscapeSql(rSn), dbName);
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }
        #region 设备

        /// <summary> 
        /// 新增设备
        /// </summary> 
        public void PushDevicAdd()
        {
            try
            {
                string col_updatetime = ""; string col_status = "";
                // Makes sure UP_Status_WO, UP_Time_WO and ModifyTime exist on Machines, and
                // returns the first two names for the SQL below.
                CreateUPCol(Machines, dbName, ref col_updatetime, ref col_status);

                // Selects live devType 110 devices whose serial is longer than ten characters and
                // that are either new (status -1, the column default) or were removed earlier
                // (status 2, written by PushDevicDelete) and edited since that upload. The serial
                // becomes the platform name and the alias becomes the tag.
                string sqlWhere = string.Format(@"SELECT id, machine_sn AS name,MachineAlias AS tag FROM {2}Machines 
            WHERE  Deleted=0 AND devType='110' AND LEN(machine_sn)>10  AND ({0}=-1 or ({0}=2 and ModifyTime>{1}))", col_status, col_updatetime, dbName);
                DataTable da = DBUtility.DbHelperSQL.Query(sqlWhere).Tables[0];
                string url = "";
                // This check runs after the column setup and the query. An empty token sends
                // control to the outer catch, so no device is posted in this pass.
                if (this.token == "") throw new Exception("令牌获取失败");
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string rID = da.Rows[i]["id"].ToString();
                    string name = da.Rows[i]["name"].ToString();
                    string tag = da.Rows[i]["tag"].ToString();
                    url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/recType/1", this.yf_AppId, name);
                    try
                    {
                        string body = string.Format("{{\"name\":\"{0}\",\"tag\":\"{1}\"}}", name, tag);
                        string r = this.PostData(url, "POST", body, this.token);
                        ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                        // WO_EXP-103 is handled like result 1, so a device that the platform
                        // answers with that code is still enabled and marked.
                        if (ret.result == 1 || ret.code == "WO_EXP-103")
                        {
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}", name, ret.code + ret.msg), dbNameDesc);
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}成功", name, tag), dbNameDesc);
                            //启用设备
                            if (this.PushDevicEnable(name, tag))
                            {
                                // Status 0 with a fresh UP_Time removes the row from the add
                                // selection. It stays out of the update pass until ModifyTime
                                // moves past UP_Time again.
                                this.PushDevicStausUpdate(rID, 0, col_status, col_updatetime);
                                this.PushCNTTimes(name);
                                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}后启用设备成功", name, tag), dbNameDesc);
                            }
                            else
                            {
                                // If the add returned WO_EXP-103 but enabling failed, the row is
                                // still marked 0 and ModifyTime is set an hour ahead, so the next
                                // update pass resends it and enables it again. After a result-1
                                // add with a failed enable, the status is left as it was and the
                                // add is repeated on the next pass.
                                if (ret.code == "WO_EXP-103")
                                {
                                    this.PushDevicStausUpdateAndTime(rID, 0, col_status, col_updatetime);
                                }
                            }

                        }
                        else
                        {
                            // A message containing "token" forces a fresh token for the rows that
                            // follow. This row keeps its status and is selected again on the next
                            // pass.
                            if (ret.msg.IndexOf("token") >= 0) this.token = this.GenToken(true);
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}失败，信息如下:{2}", name, tag, ret.code + ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure on one device is logged and the loop moves on to the next
                        // device.
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {

            }
        }

        /// <summary> 
        /// 修改设备
        /// </summary> 
        public void PushDevicUpdate()
        {
            try
            {
                string col_updatetime = ""; string col_status = "";
                CreateUPCol(Machines, dbName, ref col_updatetime, ref col_status);

                // Picks devices that are already on the platform (status 0 after an add, 1 after
                // an update) and were modified after their last upload.
                string sqlWhere = string.Format(@"SELECT id, machine_sn AS name,MachineAlias AS tag FROM {2}Machines 
            WHERE  Deleted=0 AND devType='110' AND LEN(machine_sn)>10  AND ({0}=0 or {0}=1 ) and ModifyTime>{1} ", col_status, col_updatetime, dbName);
                DataTable da = DBUtility.DbHelperSQL.Query(sqlWhere).Tables[0];
                string url = "";
                if (this.token == "") throw new Exception("令牌获取失败");
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string rID = da.Rows[i]["id"].ToString();
                    string name = da.Rows[i]["name"].ToString();
                    string tag = da.Rows[i]["tag"].ToString();
                    url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}", this.yf_AppId, name);
                    try
                    {
                        string body = string.Format("{{\"name\":\"{0}\",\"recType\":\"1\",\"tag\":\"{1}\"}}", name, tag);
                        // PUT replaces the name, recType and tag of the device, which is addressed
                        // by its serial in the URL.
                        string r = this.PostData(url, "PUT", body, this.token);
                        ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                        if (ret.result == 1)
                        {
                            //启用设备
                            if (this.PushDevicEnable(name, tag))
                            {
                                // Enabling must also succeed before status 1 and the new UP_Time
                                // are written. If it fails, the row keeps ModifyTime > UP_Time and
                                // comes back on the next pass.
                                this.PushDevicStausUpdate(rID, 1, col_status, col_updatetime);
                                this.PushCNTTimes(name);
                                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改设备{0}-{1}成功", name, tag), dbNameDesc);
                            }

                        }
                        else
                        {
                            if (ret.msg.IndexOf("token") >= 0) this.token = this.GenToken(true);
                            // WO_EXP-100 sends the device back to status -1 for the add pass. The
                            // one-hour ModifyTime bump also keeps it ahead of the new UP_Time.
                            if (ret.code == "WO_EXP-100")
                            {
                                this.PushDevicStausUpdateAndTime(rID, -1, col_status, col_updatetime);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改设备{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改设备{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors raised before or outside the per-device try, such as the token check or
                // the column setup, end the whole pass here with one log entry.
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改设备异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {

            }
        }

        /// <summary> 
        /// 删除设备
        /// </summary> 
        public void PushDevicDelete()
        {
            try
            {
                string col_updatetime = ""; string col_status = "";
                CreateUPCol(Machines, dbName, ref col_updatetime, ref col_status);

                // Selects soft-deleted devices that were added (status 0), or updated (status 1)
                // and changed since that upload. Rows that were never pushed (-1) or are already
                // removed (2) are skipped.
                string sqlWhere = string.Format(@"SELECT id, machine_sn AS name,MachineAlias AS tag FROM {2}Machines 
            WHERE  Deleted=1 AND devType='110' AND LEN(machine_sn)>10  AND ({0}=0 or ({0}=1 and ModifyTime>{1}))", col_status, col_updatetime, dbName);
                DataTable da = DBUtility.DbHelperSQL.Query(sqlWhere).Tables[0];
                string url = "";
                if (this.token == "") throw new Exception("令牌获取失败");
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string rID = da.Rows[i]["id"].ToString();
                    string name = da.Rows[i]["name"].ToString();
                    string tag = da.Rows[i]["tag"].ToString();
                    url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}", this.yf_AppId, name);
                    try
                    {
                        string body = "";
                        // DELETE with an empty body; PostData still sets Content-Length to 0 and
                        // writes zero bytes.
                        string r = this.PostData(url, "DELETE", body, this.token);
                        ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                        if (ret.result == 1)
                        {
                            //禁用设备
                            if (this.PushDevicDisable(name, tag))
                            {
                                // Disabling must also succeed before status 2 is written;
                                // otherwise the row stays selectable. Status 2 lets the add pass
                                // push the device again if it is later undeleted and edited.
                                this.PushDevicStausUpdate(rID, 2, col_status, col_updatetime);
                                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除设备{0}-{1}成功", name, tag), dbNameDesc);
                            }

                        }
                        else
                        {
                            // Here WO_EXP-100 marks the device -1 without the ModifyTime bump. The
                            // delete selection ignores -1, so no further delete is tried for this
                            // row.
                            if (ret.code == "WO_EXP-100")
                            {
                                this.PushDevicStausUpdate(rID, -1, col_status, col_updatetime);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除设备{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除设备{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除设备异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {

            }
        }

        /// <summary>
        /// 获取设备连接状态
        /// </summary>
        public void GetDevicOnline()
        {
            try
            {
                if (this.token == "") throw new Exception("令牌获取失败");
                // Checks live devType 110 devices whose status is 0 or above, without the
                // serial-length filter that the push passes apply. The token check comes first
                // here, so without a token no query runs.
                string sqlWhere = string.Format(@"
                SELECT ID,machine_sn
                FROM   {0}Machines AS t
                WHERE   t.devType='110' and t.Deleted=0  AND t.UP_Status_WO>=0 ", dbName);
                DataTable da = DBUtility.DbHelperSQL.Query(sqlWhere).Tables[0];
                string err = "";
                string r = "";
                string url = "";
                string sn = "";
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    sn = da.Rows[i]["machine_sn"].ToString();
                    // One request per device, with a single serial in deviceKeys.
                    url = string.Format(Util.WOUrl + "/v1/{0}/device/onlineState?deviceKeys={1}", this.yf_AppId, sn);
                    try
                    {
                        r = this.GetData(url, this.token);
                        ReturnObjInfoList<MacOnline> ret = JsonConvert.DeserializeObject<ReturnObjInfoList<MacOnline>>(r);
                        if (ret.result == 1 && ret.data != null)
                        {
                            // Only the first entry is read because one key was asked for. An empty
                            // list throws inside the try and is logged for that device alone.
                            if (ret.data[0].online)
                            {
                                this.PushCNTTimes(sn);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("更新设备{0}连接时间异常，信息如下:{1}", sn, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("更新设备连接时间异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {

            }
        }

        /// <summary> 
        /// 启用设备
        /// </summary> 
        public bool PushDevicEnable(string name, string tag)
        {
            // Returns true on result 1 or on the code handled below. Callers write the synced
            // status only when this returns true. Exceptions are logged and yield false.
            bool isEnable = false;
            try
            {
                string url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/enable", this.yf_AppId, name);
                string body = "";
                string r = this.PostData(url, "PUT", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                //105	设备已启用
                if (ret.result == 1 || ret.code == "WO_EXP-105")
                {
                    isEnable = true;
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}启用成功", name, tag), dbNameDesc);
                }
                else
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}启用失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}启用异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isEnable;
        }

        /// <summary> 
        /// 禁用设备
        /// </summary> 
        public bool PushDevicDisable(string name, string tag)
        {
            // Same contract as PushDevicEnable, against the disable endpoint, but here result 1
            // alone counts as success.
            bool isDisabled = false;
            try
            {
                string url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/disable", this.yf_AppId, name);
                string body = "";
                string r = this.PostData(url, "PUT", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                if (ret.result == 1)
                {
                    isDisabled = true;
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}禁用成功", name, tag), dbNameDesc);
                }
                else
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}禁用失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}禁用异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isDisabled;
        }

        /// <summary> 
        /// 生成签名
        /// </summary> 
        public void GenSign(ref string sign, ref string timestamp)
        {
            // Milliseconds since the Unix epoch. DateTime ticks are 100 ns units,
            // 621355968000000000 is the tick count of 1970-01-01 UTC, and dividing the difference
            // by 10000 turns it into milliseconds.
            timestamp = ((DateTime.Now.ToUniversalTime().Ticks - 621355968000000000) / 10000).ToString();
            // The signature is Util.YFEncode over appKey + timestamp + appSecret, in that order,
            // then lower-cased. The same timestamp must be sent along with it, which is why both
            // are handed back by ref.
            sign = Util.YFEncode(yf_AppKey + timestamp + yf_AppSecret).ToLower();
        }
        /// <summary> 
        /// 生成Token
        /// </summary> 
        public string GenToken(bool force)
        {
            // Returns the cached token, or fetches and caches a new one. On a failed fetch it
            // returns an empty string, and the callers' empty-token checks then stop their passes.
            string token = "";
            string key = "YFToken";
            // The token is cached under one fixed key for all instances in the process, whatever
            // their dbName. force skips the cache read and always performs the auth call.
            object obj = LTP.Common.DataCache.GetCache(key);
            if (obj != null && !force)
            {
                token = (string)obj;
            }
            else
            {
                string responseText = "";
                try
                {
                    string sign = "";
                    string timestamp = "";
                    this.GenSign(ref sign, ref timestamp);
                    string url = string.Format(Util.WOUrl + "/v1/{0}/auth", this.yf_AppId);
                    Encoding encoding = Encoding.UTF8;
                    // The auth call is a GET that carries the appKey, timestamp and sign headers
                    // instead of a token.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Method = "GET";
                    httpWebRequest.Headers.Add("appKey", yf_AppKey);
                    httpWebRequest.Headers.Add("timestamp", timestamp);
                    httpWebRequest.Headers.Add("sign", sign);
                    httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                    httpWebRequest.ContentType = "application/json";
                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                    ReturnObj ret = JsonConvert.DeserializeObject<ReturnObj>(responseText);
                    if (ret != null && ret.result == 1)
                    {
                        token = ret.data;
                        // Cached for six hours with an absolute expiry (the sliding window is
                        // TimeSpan.Zero). A failed or non-1 auth reply caches nothing, so the next
                        // call tries again.
                        DataCache.SetCache(key, ret.data, DateTime.Now.AddHours(6), TimeSpan.Zero);
                    }
                }
                catch (Exception ex)
                {
                    responseText = "{\"result\":-99,\"code\":\"failure\",\"msg\":\"" + ex.Message + "\",\"data\":\"\"}";
                }
            }
            return token;
        }

        /// <summary> 
        /// PostData
        /// </summary> 
        public string PostData(string url, string method, string _body, string _token)
        {
            // Sends one request with the given method and token header and returns the response
            // text. Exceptions, including an HTTP error status that GetResponse raises as a
            // WebException, become a JSON text with result -99, code failure and the exception
            // message. Callers therefore reach their non-success branch instead of catching.
            string responseText = "";
            try
            {
                string sign = "";
                string timestamp = "";
                this.GenSign(ref sign, ref timestamp);
                Encoding encoding = Encoding.UTF8;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = method;
                httpWebRequest.Headers.Add("token", _token);
                httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                httpWebRequest.ContentType = "application/json";
                // The body is UTF-8 encoded and Content-Length is set before the request stream is
                // written. The DELETE, enable, disable and restart calls pass an empty body, which
                // writes zero bytes.
                byte[] bytes = encoding.GetBytes(_body);
                httpWebRequest.ContentLength = bytes.Length;
                httpWebRequest.GetRequestStream().Write(bytes, 0, bytes.Length);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                {
                    responseText = streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                responseText = "{\"result\":-99,\"code\":\"failure\",\"msg\":\"" + ex.Message + "\",\"data\":null}";
            }
            return responseText;
        }


        /// <summary> 
        /// GetData
        /// </summary> 
        public string GetData(string url, string _token)
        {
            // GET counterpart of PostData: the same token and accept headers, no body, and the
            // same -99 JSON text on exceptions.
            string responseText = "";
            try
            {
                string sign = "";
                string timestamp = "";
                this.GenSign(ref sign, ref timestamp);
                Encoding encoding = Encoding.UTF8;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers.Add("token", _token);
                httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                httpWebRequest.ContentType = "application/json";

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                {
                    responseText = streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                responseText = "{\"result\":-99,\"code\":\"failure\",\"msg\":\"" + ex.Message + "\",\"data\":null}";
            }
            return responseText;
        }
        #endregion
        #region 人员

        /// <summary>
        /// Sets the person's status and upload time. Status -1 adds one to the error counter, and
        /// any other status resets it to 0. The add and update selections stop retrying once the
        /// counter reaches 3; in mode "1" they retry after a day.
        /// </summary>
        private void PushEmpStausUpdate(string rID, int status, string col_status, string col_updatetime, string errortimes)
        {
            string sql = "";
            try
            {
                sql = string.Format(" update {4}EmpInfo set {0}={1},{2}=getdate(),{5}=0 where EmpId={3} "
            , col_status, status, col_updatetime, rID, dbName, errortimes);
                if (status == -1)
                {
                    sql = string.Format(" update {4}EmpInfo set {0}={1},{2}=getdate(),{5}={5}+1 where EmpId={3} "
               , col_status, status, col_updatetime, rID, dbName, errortimes);
                }
                DBUtility.DbHelperSQL.ExecuteSql(sql);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("PushEmpStausUpdate1 异常，Sql:{0}信息如下:{1}", sql, ex.Message), dbNameDesc);
            }
        }
        /// <summary>
        /// Clears the stored platform guid and resets the error counter. It runs after a successful
        /// platform delete, so the person looks never added to the add selection, which wants an
        /// empty guid.
        /// </summary>
        private void PushEmpEmptyWOID(string rID, string wo_guid, string errortimes)
        {
            string sql = "";
            try
            {
                sql = string.Format(" update {3}EmpInfo set {1}='',{2}=0 where EmpId={0} "
            , rID, wo_guid, errortimes, dbName);
                DBUtility.DbHelperSQL.ExecuteSql(sql);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("PushEmpStausUpdate1 异常，Sql:{0}信息如下:{1}", sql, ex.Message), dbNameDesc);
            }
        }
        /// <summary>
        /// Overload that also saves the platform guid, so the add selection, which requires an
        /// empty guid, no longer picks the person. The counter is handled as in the first overload:
        /// -1 increments it, other statuses reset it.
        /// </summary>
        private void PushEmpStausUpdate(string rID, int status, string col_status, string col_updatetime, string wo_guid, string wo_guid_value, string errortimes)
        {
            string sql = "";
            try
            {
                sql = string.Format(" update {6}EmpInfo set {0}={1},{2}=getdate(),{3}='{4}',{7}=0 where EmpId={5} "
            , col_status, status, col_updatetime, wo_guid, EscapeSql(wo_guid_value), rID, dbName, errortimes);
                if (status == -1)
                {
                    sql = string.Format(" update {6}EmpInfo set {0}={1},{2}=getdate(),{3}='{4}',{7}={7}+1 where EmpId={5} "
              , col_status, status, col_updatetime, wo_guid, EscapeSql(wo_guid_value), rID, dbName, errortimes);
                }
                DBUtility.DbHelperSQL.ExecuteSql(sql);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("PushEmpStausUpdate2 异常，Sql:{0}信息如下:{1}", sql, ex.Message), dbNameDesc);
            }
        }
        /// <summary>
        /// Full overload that also writes the error text column. Callers pass "" on success, which
        /// clears an earlier message. The error column is varchar(150), as created by CreateUPCol.
        /// </summary>
        private void PushEmpStausUpdate(string rID, int status, string col_status, string col_updatetime, string wo_guid, string wo_guid_value, string wo_error, string wo_error_value, string errortimes)
        {
            string sql = "";
            try
            {
                sql = string.Format(" update {6}EmpInfo set {0}={1},{2}=getdate(),{3}='{4}',{7}=0,{8}='{9}' where EmpId={5} "
            , col_status, status, col_updatetime, wo_guid, EscapeSql(wo_guid_value), rID, dbName, errortimes, wo_error, EscapeSql(wo_error_value));
                if (status == -1)
                {
                    sql = string.Format(" update {6}EmpInfo set {0}={1},{2}=getdate(),{3}='{4}',{7}={7}+1,{8}='{9}' where EmpId={5} "
             , col_status, status, col_updatetime, wo_guid, EscapeSql(wo_guid_value), rID, dbName, errortimes, wo_error, EscapeSql(wo_error_value));
                }
                DBUtility.DbHelperSQL.ExecuteSql(sql);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("PushEmpStausUpdate3 异常，Sql:{0}信息如下:{1}", sql, ex.Message), dbNameDesc);
            }
        }

        /// <summary>
        /// Adds one to the error counter and leaves the status and timestamps as they are.
        /// </summary>
        private void PushEmpStausUpdate(string rID, string errortimes)
        {
            string sql = "";
            try
            {
                sql = string.Format(" update {0}EmpInfo set {1}={1}+1 where EmpId={2} ", dbName, errortimes, rID);
                DBUtility.DbHelperSQL.ExecuteSql(sql);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("PushEmpStausUpdate4 异常，Sql:{0}信息如下:{1}", sql, ex.Message), dbNameDesc);
            }
        }

        /// <summary> 
        /// 新增人员
        /// </summary>  
        public void PushEmpAdd()
        {
            try
            {
                string col_updatetime = ""; string col_status = ""; string wo_guid = ""; string wo_error = ""; string col_errortimes = "";
                // Makes sure the five tracking columns exist on EmpInfo and returns their names.
                // The ref order of this overload is time, status, error, guid, counter.
                CreateUPCol(EmpInfo, dbName, ref col_updatetime, ref col_status, ref wo_error, ref wo_guid, ref col_errortimes);
                string sql = "";
                // Mode "1" takes Status=1 people in departments that are the Area of a live
                // devType 110 device, with no guid yet, and status -1 or (2 and modified since
                // upload). Under 3 errors a person is retried while ModifyTime is not in the
                // future. At 3 or more the retry waits until the last upload is over a day old:
                // three failures with the last at 09:00 make the next try due after 09:00 the
                // following day.
                if (this.SiteAndAttendance == "1")
                {
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.EmpPhotoNow as face
                FROM dbo.EmpInfo  a
                INNER JOIN dbo.DeptInfo c ON a.DeptID=c.DeptID
                left JOIN dbo.MachineUser b ON a.EmpId=b.EmpId
                WHERE  c.Deleted=0 AND a.Status=1  AND ISNULL(A.{2},'')=''   AND a.DeptID in(SELECT cast(Area as int) Area  FROM dbo.Machines 
                WHERE  Deleted=0 AND devType='110')  AND (a.{0}=-1 or (a.{0}=2 and a.ModifyTime>a.{1})) AND  ((A.{3}<3 AND A.ModifyTime<=GETDATE()) OR (A.{3}>=3 AND DATEADD(DAY,1,A.{1})<GETDATE()))"
                        , col_status, col_updatetime, wo_guid, col_errortimes);
                }
                else
                {
                    // Other modes take Status=1 people, or FK=1 people whose M19 is not '到期删除',
                    // with no guid, status -1 or (2 and modified since upload), and fewer than 3
                    // recorded errors. The face column holds the photo bytes from RsEmpPhoto.
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,p.ByteData as face
                FROM {3}EmpInfo  a
                INNER JOIN {3}DeptInfo c ON a.DeptID=c.DeptID
                left JOIN {3}MachineUser b ON a.EmpId=b.EmpId
                left JOIN {3}RsEmpPhoto p ON a.EmpId=p.EmpId
                WHERE  c.Deleted=0 AND (a.Status=1 or (a.FK=1 and a.M19 !='到期删除')) AND ISNULL(A.{2},'')='' AND (a.{0}=-1 or (a.{0}=2 and a.ModifyTime>a.{1}))  AND A.{4}<3"
                        , col_status, col_updatetime, wo_guid, dbName, col_errortimes);
                }

                DataTable da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                string url = "";
                // As in the device passes, the token check follows the query, so an empty token
                // ends the pass in the outer catch.
                if (this.token == "") throw new Exception("令牌获取失败");

                string face = "";
                string imageError = "";
                // faceData stays empty in mode "1", where the photo is a file path held in face
                // instead.
                byte[] faceData = new byte[0];

                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string EmpId = da.Rows[i]["EmpId"].ToString();
                    string name = da.Rows[i]["name"].ToString().Trim();
                    string phone = da.Rows[i]["phone"].ToString();
                    phone = "";//暂时不推送
                    imageError = "";
                    string idCardNo = da.Rows[i]["idCardNo"].ToString().Trim();
                    string cardNo = da.Rows[i]["cardNo"].ToString().Trim();
                    string tag = da.Rows[i]["tag"].ToString();
                    if (this.SiteAndAttendance == "1")
                    {
                        // In mode "1", face is the relative path stored in EmpPhotoNow;
                        // PushEmpPhoto turns it into a file path.
                        face = da.Rows[i]["face"].ToString().Trim();
                    }
                    else
                    {
                        face = "";
                        faceData = new byte[0];
                        // A NULL photo column reads as DBNull, whose ToString is empty, so the
                        // cast below runs only when bytes are present. The ToString of a byte[]
                        // value is its type name and is never empty.
                        string _faceData = da.Rows[i]["face"].ToString();
                        if (_faceData != "")
                        {
                            faceData = (byte[])da.Rows[i]["face"];
                        }
                    }

                    url = string.Format(Util.WOUrl + "/v1/{0}/person", this.yf_AppId);
                    try
                    {
                        // cardNo comes from MachineUser through a left join and is empty when no
                        // card row exists. Values are placed into the JSON text as they are.
                        string body = string.Format("{{\"cardNo\":\"{0}\",\"name\":\"{1}\",\"phone\":\"{2}\",\"tag\":\"{3}\",\"idCardNo\":\"{4}\"}}"
                             , cardNo, name, phone, tag, idCardNo);
                        string r = this.PostData(url, "POST", body, this.token);
                        ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                        if (ret.result == 1)
                        {
                            // A photo is pushed only when one exists. Without a photo the person
                            // is marked 0 and the new guid is stored straight away.
                            if (!string.IsNullOrEmpty(face) || faceData.Length > 0)
                            {
                                // A photo failure keeps the new guid but records status -1, the
                                // photo error and one more error. Because the guid is now set, the
                                // add pass no longer selects the person; the update pass, which
                                // accepts -1, picks them up once ModifyTime passes UP_Time.
                                if (!this.PushEmpPhoto(name, tag, ret.data.guid, face, faceData, ref imageError))
                                {
                                    this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, ret.data.guid, wo_error, imageError, col_errortimes);
                                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员{0}-{1}成功,照片失败：{2}", name, tag, imageError), dbNameDesc);
                                }
                                else
                                {
                                    this.PushEmpStausUpdate(EmpId, 0, col_status, col_updatetime, wo_guid, ret.data.guid, col_errortimes);
                                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员{0}-{1}成功", name, tag), dbNameDesc);
                                }
                            }
                            else
                            {
                                this.PushEmpStausUpdate(EmpId, 0, col_status, col_updatetime, wo_guid, ret.data.guid, col_errortimes);
                                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员{0}-{1}成功", name, tag), dbNameDesc);
                            }
                        }
                        else
                        {
                            // The token is renewed here only when the message contains both
                            // "token" and "illegal".
                            if (ret.msg.IndexOf("token") >= 0 && ret.msg.IndexOf("illegal") >= 0) this.token = this.GenToken(true);
                            // A failed add stores -1, an empty guid, the platform message and one
                            // more error. The person is then retried by this pass until the count
                            // reaches 3.
                            PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, "", wo_error, ret.msg, col_errortimes);
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {

            }
        }

        /// <summary> 
        /// 删除一个人员
        /// </summary> 
        public bool DeleteOne(string name, string tag, string guid)
        {
            // Deletes one platform person by guid through the personGuids query parameter and
            // returns true on result 1. Failures and exceptions are logged and give false.
            bool isdel = false;
            string url = string.Format(Util.WOUrl + "/v1/{0}/person?personGuids={1}", this.yf_AppId, guid);

            try
            {
                string body = "";
                string r = this.PostData(url, "DELETE", body, this.token);
                ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                if (ret.result == 1)
                {
                    isdel = true;

                }
                else
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员但是照片失败时删除人员{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增人员但是照片失败时删除人员{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isdel;
        }

        /// <summary> 
        /// 删除全部人员
        /// </summary> 
        public bool DeleteAll()
        {
            // Reads guids from the guidd column of table aaar and deletes each of them on the
            // platform. It returns true if at least one delete succeeded. An exception stops the
            // loop without logging and returns the value reached so far.
            bool isdel = false;
            try
            {
                string sql = "select guidd from aaar";
                DataTable da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string guid = da.Rows[i]["guidd"].ToString();
                    string url = string.Format(Util.WOUrl + "/v1/{0}/person?personGuids={1}", this.yf_AppId, guid);
                    string body = "";
                    string r = this.PostData(url, "DELETE", body, this.token);
                    ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                    if (ret.result == 1)
                    {
                        isdel = true;
                    }
                    else
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
            }
            return isdel;
        }

        /// <summary> 
        /// 修改人员
        /// </summary> 
        public void PushEmpUpdate()
        {
            try
            {
                string col_updatetime = ""; string col_status = ""; string wo_guid = ""; string wo_error = ""; string col_errortimes = "";
                CreateUPCol(EmpInfo, dbName, ref col_updatetime, ref col_status, ref wo_error, ref wo_guid, ref col_errortimes);
                string sql = "";

                // Mode "1" takes people who already hold a guid, with status 0, 1 or -1, changed
                // after the last upload either in EmpInfo or in MachineUser. The same error-count
                // and one-day retry rule as in the add pass applies.
                if (this.SiteAndAttendance == "1")
                {
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid,a.EmpPhotoNow as face
                FROM dbo.EmpInfo  a
                INNER JOIN dbo.DeptInfo c ON a.DeptID=c.DeptID
                left JOIN dbo.MachineUser b ON a.EmpId=b.EmpId
                WHERE  c.Deleted=0 AND a.Status=1 AND a.DeptID in(SELECT cast(Area as int) Area  FROM dbo.Machines 
                WHERE  Deleted=0 AND devType='110')   AND  ISNULL(a.{2},'')<>''   AND ({0}=0 or {0}=1  or {0}=-1) and  (a.ModifyTime>{1} OR b.ModifyTime>{1}) 
                AND  ((A.{3}<3 AND A.ModifyTime<=GETDATE()) OR (A.{3}>=3 AND DATEADD(DAY,1,A.{1})<GETDATE())) "
                            , col_status, col_updatetime, wo_guid, col_errortimes);
                }
                else
                {
                    // Other modes work the same way, but a change in RsEmpPhoto counts as well as
                    // one in EmpInfo, and rows with 3 or more errors are skipped without a
                    // time-based retry.
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid,p.ByteData as face
                FROM {3}EmpInfo  a
                INNER JOIN {3}DeptInfo c ON a.DeptID=c.DeptID
                left JOIN {3}MachineUser b ON a.EmpId=b.EmpId
                left JOIN {3}RsEmpPhoto p ON a.EmpId=p.EmpId
                  WHERE  c.Deleted=0 AND (a.Status=1 or (a.FK=1  and a.M19 !='到期删除'))  AND  ISNULL(a.{2},'')<>'' AND ({0}=0 or {0}=1  or {0}=-1) and (a.ModifyTime>{1} or p.ModifyTime>{1})  and a.{4}<3"
                            , col_status, col_updatetime, wo_guid, dbName, col_errortimes);
                }
                DataTable da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                string url = "";
                if (this.token == "") throw new Exception("令牌获取失败");

                string face = "";
                string imageError = "";
                byte[] faceData = new byte[0];
                for (int i = 0; i < da.Rows.Count; i++)
                {
                    string EmpId = da.Rows[i]["EmpId"].ToString();
                    string name = da.Rows[i]["name"].ToString().Trim();
                    string phone = da.Rows[i]["phone"].ToString().Trim();
                    phone = ""; imageError = "";//暂时不推送
                    string idCardNo = da.Rows[i]["idCardNo"].ToString().Trim();
                    string cardNo = da.Rows[i]["cardNo"].ToString().Trim();
                    string tag = da.Rows[i]["tag"].ToString();
                    // The guid stored by the add pass addresses the person in the PUT URL; the
                    // selection guarantees that it is not empty.
                    string guid = da.Rows[i]["guid"].ToString();
                    if (this.SiteAndAttendance == "1")
                    {
                        face = da.Rows[i]["face"].ToString().Trim();
                    }
                    else
                    {
                        face = "";
                        faceData = new byte[0];

                        string _faceData = da.Rows[i]["face"].ToString();
                        if (_faceData != "")
                        {
                            faceData = (byte[])da.Rows[i]["face"];
                        }
                    }

                    url = string.Format(Util.WOUrl + "/v1/{0}/person/{1}", this.yf_AppId, guid);
                    try
                    {
                        string body = string.Format("{{\"cardNo\":\"{0}\",\"name\":\"{1}\",\"phone\":\"{2}\",\"tag\":\"{3}\",\"idCardNo\":\"{4}\"}}"
                            , cardNo, name, phone, tag, idCardNo);
                        // The PUT sends the full field set. When the row has a photo, it is
                        // uploaded again below even if only other fields changed.
                        string r = this.PostData(url, "PUT", body, this.token);
                        ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                        if (ret.result == 1)
                        {
                            if (!string.IsNullOrEmpty(face) || faceData.Length > 0)
                            {
                                //删除全部照片后重新上传照片,因为会无法同步一些工号比较大的照片
                                WOBLL.EmpQueryObj.Root eqRet = this.PushEmpQueryCache(name, guid);
                                // The person query may come from the five-minute cache. The face
                                // list is used only for a WO_SUS1000 reply with data; in every
                                // other case the photo is uploaded without deleting first.
                                if (eqRet != null && eqRet.code == "WO_SUS1000" && eqRet.data != null)
                                {
                                    //删除没用的
                                    if (eqRet.data.faces != null && eqRet.data.faces.Count > 0)
                                    {
                                        //从后往前删除，避免存在多张照片时无法继续删除
                                        if (eqRet.data.faces.Count >= 1)
                                        {
                                            // The delete results are not checked, so the upload
                                            // below runs even if some faces could not be removed.
                                            for (int f = eqRet.data.faces.Count - 1; f >= 0; f--)
                                            {
                                                this.PushEmpPhotoDelete1(eqRet.data.faces[f].guid, guid, name);
                                            }
                                        }
                                        if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                        {
                                            // A photo failure gives status -1 with the error and
                                            // one more error, and the guid is kept. A successful
                                            // photo upload gives status 1 and clears any earlier
                                            // error text.
                                            this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                        }
                                        else
                                        {
                                            this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                        }
                                    }
                                    else
                                    {
                                        if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                        {
                                            this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                        }
                                        else
                                        {
                                            this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                        }
                                    }
                                }
                                else
                                {
                                    if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                    {
                                        this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                    }
                                    else
                                    {
                                        this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                    }
                                }

                            }
                            else
                            {
                                // Without a photo, the successful field update alone sets status 1
                                // and clears the error text.
                                this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员{0}-{1}成功", name, tag), dbNameDesc);
                        }
                        else
                        {
                            // Only WO_EXP-400 is written back as -1. Other failures leave the row
                            // unchanged, so its ModifyTime stays ahead of UP_Time and it is tried
                            // again on the next pass.
                            if (ret.code == "WO_EXP-400")
                            {
                                this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, ret.msg, col_errortimes);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 修改人员
        /// </summary> 
        public void PushEmpUpdate(int EmpID)
        {
            try
            {
                // Single-person variant for a known EmpID. It makes the same requests as the batch
                // update, but its selection ignores status, modification time and error count and
                // needs only the mode's filters and a stored guid.
                string col_updatetime = ""; string col_status = ""; string wo_guid = ""; string wo_error = ""; string col_errortimes = "";
                CreateUPCol(EmpInfo, dbName, ref col_updatetime, ref col_status, ref wo_error, ref wo_guid, ref col_errortimes);
                string sql = "";

                if (this.SiteAndAttendance == "1")
                {
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid,a.EmpPhotoNow as face
                FROM dbo.EmpInfo  a
                INNER JOIN dbo.DeptInfo c ON a.DeptID=c.DeptID
                left JOIN dbo.MachineUser b ON a.EmpId=b.EmpId
                WHERE  c.Deleted=0 AND a.Status=1 AND a.DeptID in(SELECT cast(Area as int) Area  FROM dbo.Machines 
                WHERE  Deleted=0 AND devType='110')  AND  ISNULL(a.{0},'')<>''   AND a.EmpID={1}", wo_guid, EmpID);
                }
                else
                {
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid,p.ByteData as face
                FROM {2}EmpInfo  a
                INNER JOIN {2}DeptInfo c ON a.DeptID=c.DeptID
                left JOIN {2}MachineUser b ON a.EmpId=b.EmpId
                left JOIN {2}RsEmpPhoto p ON a.EmpId=p.EmpId
                  WHERE  c.Deleted=0 AND (a.Status=1 or (a.FK=1 and a.M19 !='到期删除'))  AND   ISNULL(a.{0},'')<>''   AND a.EmpID={1}", wo_guid, EmpID, dbName);
                }
                DataTable da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                string url = "";
                if (this.token == "") throw new Exception("令牌获取失败");

                string imageError = "";
                for (int i = 0; i < da.Rows.Count; i++)
                {

                    string EmpId = da.Rows[i]["EmpId"].ToString();
                    // name is used untrimmed here, while the batch update trims it before sending.
                    string name = da.Rows[i]["name"].ToString();
                    string phone = da.Rows[i]["phone"].ToString();
                    phone = "";
                    imageError = "";
                    string face = "";
                    byte[] faceData = new byte[0];

                    string idCardNo = da.Rows[i]["idCardNo"].ToString().Trim();
                    string cardNo = da.Rows[i]["cardNo"].ToString().Trim();
                    string tag = da.Rows[i]["tag"].ToString();
                    string guid = da.Rows[i]["guid"].ToString();
                    if (this.SiteAndAttendance == "1")
                    {
                        face = da.Rows[i]["face"].ToString().Trim();
                    }
                    else
                    {
                        face = "";
                        faceData = new byte[0];

                        string _faceData = da.Rows[i]["face"].ToString();
                        if (_faceData != "")
                        {
                            faceData = (byte[])da.Rows[i]["face"];
                        }
                    }
                    url = string.Format(Util.WOUrl + "/v1/{0}/person/{1}", this.yf_AppId, guid);
                    try
                    {
                        string body = string.Format("{{\"cardNo\":\"{0}\",\"name\":\"{1}\",\"phone\":\"{2}\",\"tag\":\"{3}\",\"idCardNo\":\"{4}\"}}"
                            , cardNo, name, phone, tag, idCardNo);
                        string r = this.PostData(url, "PUT", body, this.token);
                        ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                        if (ret.result == 1)
                        {
                            if (!string.IsNullOrEmpty(face) || faceData.Length > 0)
                            {
                                WOBLL.EmpQueryObj.Root eqRet = this.PushEmpQueryCache(name, guid);
                                if (eqRet != null && eqRet.code == "WO_SUS1000" && eqRet.data != null)
                                {
                                    //删除没用的
                                    if (eqRet.data.faces != null && eqRet.data.faces.Count > 0)
                                    {
                                        if (eqRet.data.faces.Count >= 1)
                                        {
                                            for (int f = eqRet.data.faces.Count - 1; f >= 0; f--)
                                            {
                                                this.PushEmpPhotoDelete1(eqRet.data.faces[f].guid, guid, name);
                                            }
                                        }
                                        if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                        {
                                            this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                        }
                                        else
                                        {
                                            // The cached person query is dropped so that the next
                                            // PushEmpQueryCache call reads the new face list from
                                            // the platform.
                                            this.RemoveEmpQueryCache(name, guid);
                                            this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                        }
                                    }
                                    else
                                    {
                                        if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                        {
                                            this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                        }
                                        else
                                        {
                                            this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                        }
                                    }
                                }
                                else
                                {
                                    if (!this.PushEmpPhoto(name, tag, guid, face, faceData, ref imageError))
                                    {
                                        this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, imageError, col_errortimes);
                                    }
                                    else
                                    {
                                        this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                                    }
                                }

                            }
                            else
                            {
                                this.PushEmpStausUpdate(EmpId, 1, col_status, col_updatetime, wo_guid, guid, wo_error, "", col_errortimes);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("上传网点用户时修改人员{0}-{1}成功，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }
                        else
                        {
                            if (ret.code == "WO_EXP-400")
                            {
                                this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, wo_guid, guid, wo_error, ret.msg, col_errortimes);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 删除人员
        /// </summary> 
        public void PushEmpDelete()
        {
            try
            {
                string col_updatetime = ""; string col_status = ""; string wo_guid = ""; string col_errortimes = "";
                // The six-argument overload is enough here because this pass writes no error text.
                CreateUPCol(EmpInfo, dbName, ref col_updatetime, ref col_status, ref wo_guid, ref col_errortimes);
                string sql = "";

                if (this.SiteAndAttendance == "1")
                {
                    // Mode "1" takes people with a guid whose Status is 0 or -1, in departments
                    // served by a live devType 110 device, with status 0 or 1 and a change since
                    // the last upload.
                    sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid
                FROM dbo.EmpInfo  a
                INNER JOIN dbo.DeptInfo c ON a.DeptID=c.DeptID
                left JOIN dbo.MachineUser b ON a.EmpId=b.EmpId
                WHERE  c.Deleted=0 AND a.EmpID>0 AND (a.Status=0 or a.Status=-1) AND a.DeptID  in(SELECT cast(Area as int) Area  FROM dbo.Machines 
                WHERE  Deleted=0 AND devType='110')  AND  ISNULL(a.{2},'')<>''   AND ({0}=0 or {0}=1 ) and a.ModifyTime>{1}"
                        , col_status, col_updatetime, wo_guid);
                }
                else
                {
                    // Mode "3" uses the same conditions as mode "1" on the dbName-prefixed tables,
                    // without the department filter.
                    if (this.SiteAndAttendance == "3")
                    {
                        sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid
                FROM {3}EmpInfo  a
                INNER JOIN {3}DeptInfo c ON a.DeptID=c.DeptID
                left JOIN {3}MachineUser b ON a.EmpId=b.EmpId  
                 WHERE  c.Deleted=0 AND a.EmpID>0 AND (a.Status=0 or a.Status=-1)  AND  ISNULL(a.{2},'')<>''   AND ({0}=0 or {0}=1 ) and a.ModifyTime>{1}"
                            , col_status, col_updatetime, wo_guid, dbName);
                    }
                    else
                    {
                        // The remaining modes take FK=0 people with Status 0 or -1, or FK=1 people
                        // whose M19 is '到期删除', under the same guid, status and time conditions.
                        sql = string.Format(@"SELECT a.EmpId, b.EmpCard AS cardNo,a.name,a.ShoujiHaoma AS phone,c.DeptName AS tag,a.Shenfenzheng AS idCardNo,a.UP_GuID_WO AS guid
                FROM {3}EmpInfo  a
                INNER JOIN {3}DeptInfo c ON a.DeptID=c.DeptID
                left JOIN {3}MachineUser b ON a.EmpId=b.EmpId  
                 WHERE  c.Deleted=0 AND a.EmpID>0 AND (( a.FK=0 AND (a.Status=0 or a.Status=-1)) or ( a.FK=1 and a.M19='到期删除'))  AND  ISNULL(a.{2},'')<>''   AND ({0}=0 or {0}=1 ) and a.ModifyTime>{1}"
                            , col_status, col_updatetime, wo_guid, dbName);
                    }
                }
                DataTable da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                string url = "";
                if (this.token == "") throw new Exception("令牌获取失败");
                for (int i = 0; i < da.Rows.Count; i++)
                {

                    string EmpId = da.Rows[i]["EmpId"].ToString();
                    string name = da.Rows[i]["name"].ToString();
                    string phone = da.Rows[i]["phone"].ToString();
                    string idCardNo = da.Rows[i]["idCardNo"].ToString();
                    string cardNo = da.Rows[i]["cardNo"].ToString();
                    string tag = da.Rows[i]["tag"].ToString();
                    // The guid is the platform id; the DELETE passes it in the personGuids query
                    // parameter, in the same form as DeleteOne.
                    string guid = da.Rows[i]["guid"].ToString();

                    url = string.Format(Util.WOUrl + "/v1/{0}/person?personGuids={1}", this.yf_AppId, guid);
                    try
                    {
                        string body = "";
                        string r = this.PostData(url, "DELETE", body, this.token);
                        ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                        if (ret.result == 1)
                        {
                            // Success writes status 2 and resets the counter, then clears the
                            // guid. A person later set back to Status 1 and modified then matches
                            // the add pass again through status 2 and an empty guid.
                            this.PushEmpStausUpdate(EmpId, 2, col_status, col_updatetime, col_errortimes);
                            this.PushEmpEmptyWOID(EmpId, wo_guid, col_errortimes);
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}-{1}成功", name, tag), dbNameDesc);
                        }
                        else
                        {
                            // WO_EXP-400 marks the person -1 and counts an error, which takes them
                            // out of this selection. Other failures keep the row selected for the
                            // next pass.
                            if (ret.code == "WO_EXP-400")
                            {
                                this.PushEmpStausUpdate(EmpId, -1, col_status, col_updatetime, col_errortimes);
                            }
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}-{1}失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}-{1}异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员异常，信息如下:{0}", ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }
        #endregion
        #region 人员照片
        /// <summary>
        /// Returns the platform person record for a guid from a five-minute cache and queries
        /// through PushEmpQuery on a miss. A null result is not cached, and a null stored by
        /// RemoveEmpQueryCache also counts as a miss here because only non-null entries are used.
        /// </summary>
        public WOBLL.EmpQueryObj.Root PushEmpQueryCache(string name, string personGuid)
        {
            EmpQueryObj.Root r = null;
            // The key holds only the person guid, so instances of different databases share the
            // entries.
            string key = "PushEmpQueryCache_" + personGuid;
            object obj = LTP.Common.DataCache.GetCache(key);
            if (obj != null)
            {
                r = (EmpQueryObj.Root)obj;
            }
            else
            {
                r = this.PushEmpQuery(name, personGuid);
                if (r != null)
                {
                    DataCache.SetCache(key, r, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                }
            }
            return r;
        }
        /// <summary>
        /// Overwrites the cache entry with null and an expiry of the current time.
        /// PushEmpQueryCache treats a null entry as a miss, so the next call queries the platform
        /// again.
        /// </summary>
        public void RemoveEmpQueryCache(string name, string personGuid)
        {
            try
            {
                EmpQueryObj.Root r = null;
                string key = "PushEmpQueryCache_" + personGuid;
                DataCache.SetCache(key, r, DateTime.Now, TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("清除人员-{0}-{1}信息缓存异常，信息如下:{2}", name, personGuid, ex.Message), dbNameDesc);
            }
        }
        /// <summary> 
        /// 查询人员
        /// </summary> 
        public EmpQueryObj.Root PushEmpQuery(string name, string personGuid)
        {
            // Queries one person, including their faces, by guid. The deserialized reply is
            // returned whatever its result. Null comes back when deserialization fails or yields
            // nothing, because the result check then throws into the catch.
            EmpQueryObj.Root eqRet = null;
            try
            {
                string url = string.Format(Util.WOUrl + "/v1/{0}/person/{1}", this.yf_AppId, personGuid);
                string r = this.GetData(url, this.token);
                eqRet = JsonConvert.DeserializeObject<EmpQueryObj.Root>(r);
                if (eqRet.result == 1)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("查询人员{0}成功", name), dbNameDesc);
                }
                else
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("查询人员{0}失败，信息如下:{1}", name, eqRet.msg), dbNameDesc);
                }

            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("查询人员{0}异常，信息如下:{1}", name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return eqRet;
        }

        /// <summary> 
        /// 推送人员照片
        /// </summary> 
        public bool PushEmpPhoto(string name, string tag, string personGuid, string face, byte[] faceData, ref string imageerror)
        {
            // Uploads one face photo as base64 and returns true on success or when the platform
            // reports the face limit. imageerror is cleared first and then set to a short reason
            // on the missing-photo, limit and platform-failure paths; an exception leaves it empty
            // and returns false.
            bool isAccess = false;
            imageerror = "";
            try
            {
                string photoBase64 = "";
                string filePath = "";
                if (this.SiteAndAttendance == "1")
                {
                    // Builds a Windows path from photoPath and the stored relative path: with
                    // photoPath C:\p and face /x/y.jpg the file is C:\p\x\y.jpg.
                    filePath = string.Format(@"{0}\{1}", this.photoPath, face.TrimStart('/').Replace("/", @"\"));
                    if (File.Exists(filePath))
                    {
                        // A photo flagged by DBUtility.Util.GetImageIsDefault is refused without
                        // contacting the platform, with the same reason text as a missing file.
                        if (!DBUtility.Util.GetImageIsDefault(filePath))
                        {
                            photoBase64 = DBUtility.Util.GetBase64FromImage(filePath);
                        }
                        else
                        {
                            LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("{0}-{1}实时照异常，可能是为'无'的照片，请完善好照片后在上传；", name, tag), dbNameDesc);
                            imageerror = "无实时照";
                            return isAccess;
                        }
                    }
                    else
                    {
                        imageerror = "无实时照";
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("{0}-{1}无实时照，请完善好后在上传；", name, tag), dbNameDesc);
                        return isAccess;
                    }
                }
                else
                {
                    // In the other modes the bytes loaded from RsEmpPhoto are encoded directly; an
                    // empty array means no upload and a false return.
                    if (faceData.Length > 0)
                    {
                        photoBase64 = Convert.ToBase64String(faceData);
                    }
                    else
                    {
                        imageerror = "无实时照";
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("{0}-{1}实时照异常，可能是为'无'的照片，请完善好照片后在上传；", name, tag), dbNameDesc);
                        return isAccess;
                    }
                }
                string url = string.Format(Util.WOUrl + "/v1/{0}/face", this.yf_AppId);
                // The url field is sent empty, so the photo travels in the base64 field alone.
                string body = string.Format("{{\"base64\":\"{0}\",\"personGuid\":\"{1}\",\"url\":\"{2}\"}}", photoBase64, personGuid, "");
                string r = this.PostData(url, "POST", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(r);
                if (ret.result == 1)
                {
                    isAccess = true;
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("上传{0}-{1}实时照成功", name, tag), dbNameDesc);
                }
                else
                {
                    //超过3张照片时视为已上传
                    if (ret.code == "PP_EXP-3029" || ret.msg == "more than 3 face for a admit")
                    {
                        imageerror = "照片已上传WO平台";
                        isAccess = true;
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("上传{0}-{1} 照片已上传WO平台，{2}:{3}", name, tag, ret.code, ret.msg), dbNameDesc);

                    }
                    else
                    {
                        imageerror = ret.msg;
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("上传{0}-{1}实时照失败，信息如下:{2}", name, tag, ret.msg), dbNameDesc);
                    }
                }
                // The cached person query is dropped after any upload attempt that reached the
                // platform, so the next read shows the current faces. The early returns above skip
                // this step.
                this.RemoveEmpQueryCache(name, personGuid);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("上传{0}-{1}实时照异常，信息如下:{2}", name, tag, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isAccess;
        }

        /// <summary> 
        /// 删除人员全部照片
        /// </summary> 
        public bool PushEmpPhotoDeleteAll(string name, WOBLL.EmpQueryObj.Root ret)
        {
            // Deletes each face listed in a person query, front to back, through
            // PushEmpPhotoDelete. It returns true when no exception occurs, whatever the single
            // deletes returned, and false after a logged exception.
            bool isAccess = false;
            try
            {
                if (ret.code == "WO_SUS1000" && ret.data != null)
                {
                    //删除没用的
                    if (ret.data.faces != null && ret.data.faces.Count > 0)
                    {
                        for (int f = 0; f < ret.data.faces.Count; f++)
                        {
                            this.PushEmpPhotoDelete(ret.data.faces[f].guid, ret.data.guid, name);
                        }
                    }
                }
                isAccess = true;
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("修改人员时删除全部人员照片{0}异常，信息如下:{1}", name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isAccess;
        }

        /// <summary> 
        /// 推送人员照照删除照片
        /// </summary> 
        public bool PushEmpPhotoDelete(string faceGuid, string personGuid, string name)
        {
            // Deletes one face of a person. Besides result 1, a message containing face, not and
            // exist also counts as success. Other failures and exceptions return false.
            bool isAccess = false;
            try
            {
                string url = string.Format(Util.WOUrl + "/v1/{0}/face/{1}?personGuid={2}", this.yf_AppId, faceGuid, personGuid);
                string r = this.PostData(url, "DELETE", "", this.token);
                ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                if (ret.result == 1)
                {
                    isAccess = true;
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}照片成功", name), dbNameDesc);
                }
                else
                {
                    //已经删除的照片视为成功
                    if (ret.msg.IndexOf("face") >= 0 && ret.msg.IndexOf("not") >= 0 && ret.msg.IndexOf("exist") >= 0)
                    {
                        isAccess = true;
                    }
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}照片失败，信息如下:{1}", name, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("删除人员{0}照片异常，信息如下:{1}", name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isAccess;
        }

        /// <summary> 
        /// 推送人员照照删除照片
        /// </summary> 
        public bool PushEmpPhotoDelete1(string faceGuid, string personGuid, string name)
        {
            // Same request and success rule as PushEmpPhotoDelete; it differs only in its log
            // texts and is the variant the update passes call.
            bool isAccess = false;
            try
            {
                string url = string.Format(Util.WOUrl + "/v1/{0}/face/{1}?personGuid={2}", this.yf_AppId, faceGuid, personGuid);
                string r = this.PostData(url, "DELETE", "", this.token);
                ReturnObjInfo<EmpData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<EmpData>>(r);
                if (ret.result == 1)
                {
                    isAccess = true;
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("人员{0}超过3张照片，删除其中一张照片成功", name), dbNameDesc);
                }
                else
                {
                    //已经删除的照片视为成功
                    if (ret.msg.IndexOf("face") >= 0 && ret.msg.IndexOf("not") >= 0 && ret.msg.IndexOf("exist") >= 0)
                    {
                        isAccess = true;
                    }
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("人员{0}超过3张照片，删除其中一张照片失败，信息如下:{1}", name, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("人员{0}超过3张照片，删除其中一张照片异常，信息如下:{1}", name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
            return isAccess;
        }
        #endregion
        #region 指令
        /// <summary> 
        /// 执行所有的指令
        /// </summary> 
        public void SendMacCommand()
        {
            // The device list may come from the five-minute cache in GetAllMac, so a newly added
            // device can wait up to that long before its commands run.
            List<Model.LTPCache> macList = this.GetAllMac(false);
            Model.LTPCache _LTPCacheInfo = null;
            DataTable da = new DataTable();
            for (int i = 0; i < macList.Count; i++)
            {

                _LTPCacheInfo = macList[i];
                try
                {
                    // GetAllCommand runs on this thread and also sets LTPCacheInfo. Each worker
                    // receives its own freshly queried table, so the threads do not share rows.
                    da = this.GetAllCommand(_LTPCacheInfo);

                    // One thread per device is started without waiting for it to finish. Several
                    // devices are processed at the same time, and all of these threads use this
                    // instance's token and fields.
                    System.Threading.Thread thrIns = new System.Threading.Thread(
                            new System.Threading.ParameterizedThreadStart(this.SendMacCommand)//目标方法 
                            );
                    thrIns.Start(da);
                }
                catch (Exception ex)
                {
                    // An exception while loading one device's commands is logged, and the loop
                    // still goes on to the remaining devices.
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}执行指令异常，信息如下:{2}", _LTPCacheInfo.machine_sn, _LTPCacheInfo.MachineAlias, ex.Message), dbNameDesc);
                }
            }
        }

        /// <summary> 
        /// 执行所有的指令
        /// </summary> 
        public void SendMacCommand(object commands)
        {
            // Runs on a worker thread with the command rows of one device, in the order the query
            // returned them. Each row is dispatched by CommandNum, and unknown numbers are marked
            // -100 with a not-supported remark.
            DataTable da = (DataTable)commands;
            string sn = "";
            string name = "";
            string error = "";
            int commandNum = 0;

            int comid = 0;
            int UP_Status_WO = 0;
            string iccard = "";
            System.Data.DataRow ddr = null;
            for (int i = 0; i < da.Rows.Count; i++)
            {
                try
                {
                    ddr = da.Rows[i];
                    sn = ddr["machine_sn"].ToString();
                    name = ddr["MachineAlias"].ToString();
                    error = ddr["UP_Error_WO"].ToString();
                    // A parse failure here falls into this row's catch, which only logs it, so the
                    // command keeps OperSing 0 and is loaded again on the next run.
                    UP_Status_WO = int.Parse(ddr["UP_Status_WO"].ToString());
                    iccard = ddr["EmpCard"].ToString();
                    commandNum = int.Parse(ddr["CommandNum"].ToString());
                    comid = int.Parse(ddr["comid"].ToString());
                    if (commandNum == 105)
                    {
                        int EmpID = int.Parse(ddr["EmpID"].ToString());
                        this.GetAddempsItem(sn, name, iccard, EmpID, error, UP_Status_WO, ddr);
                    }
                    else
                        if (commandNum == 106)
                        {
                            int EmpID = int.Parse(ddr["EmpID"].ToString());
                            this.GetDeleteempsItem(sn, name, EmpID, error, ddr);
                        }
                        else if (commandNum == 107)
                        {
                            this.GetDeleteallemps(sn, name, ddr);
                        }
                        else if (commandNum == 114)
                        {
                            this.GetStartdev(sn, name, ddr);
                        }
                        else if (commandNum == 133)
                        {
                            this.GetDevEmps(sn, name, ddr);
                        }
                        else if (commandNum == 101 || commandNum == 102 || commandNum == 203)
                        {
                            //101代表六个月，102两个月
                            if (commandNum == 101)
                            {
                                // The start is the first day of the month six months back: run on
                                // the 20th of a month, the start is the 1st of the month six
                                // months earlier at 00:00:00, and the end is today at 23:59:59.
                                // The +0000 suffix is appended to local dates without converting
                                // them.
                                ddr["start"] = DateTime.Today.AddMonths(-6).ToString("yyyy-MM-01") + "T00:00:00+0000";
                                ddr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59+0000";
                            }
                            else if (commandNum == 102)
                            {
                                ddr["start"] = DateTime.Today.AddMonths(-2).ToString("yyyy-MM-01") + "T00:00:00+0000";
                                ddr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59+0000";
                            }
                            else if (commandNum == 203)
                            {
                                // 203 covers the three previous days plus today.
                                ddr["start"] = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd") + "T00:00:00+0000";
                                ddr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59+0000";
                            }
                            this.GetDownjl(sn, name, ddr);
                        }
                        else
                        {
                            // Unsupported numbers are closed at once, so they are not loaded
                            // again.
                            this.Updata(-100, comid, "WO平台不支持此指令");
                        }
                }
                catch (Exception ex)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}执行指令ID为{2}异常，信息如下:{3}", sn, name, comid, ex.Message), dbNameDesc);
                }
            }
        }

        /// <summary> 
        /// 获取设备
        /// </summary> 
        public List<Model.LTPCache> GetAllMac(bool refresh)
        {
            //设备特有的缓存标识
            string key = "LTPCacheName_MacHS";
            // With an empty dbNameDesc the key has no suffix, so instances without a database name
            // share one list.
            if (this.dbNameDesc != "")
            {
                key = "LTPCacheName_MacHS_" + this.dbNameDesc;
            }
            List<Model.LTPCache> listLTPCache = new List<Model.LTPCache>();
            object obj = LTP.Common.DataCache.GetCache(key);
            // refresh skips the cache read and rebuilds the list, which is then stored in the
            // cache again.
            if (obj != null && !refresh)
            {
                listLTPCache = (List<Model.LTPCache>)obj;
            }
            else
            {
                try
                {
                    string sql = "";
                    DataTable da = null;
                    // Each mode selects live devType 110 devices from its own source; mode "3"
                    // reads vv_machines, including a db_name column. For any other mode value sql
                    // stays empty. An exception during the rebuild is logged, and the list built
                    // so far is returned without being cached.
                    switch (this.SiteAndAttendance)
                    {
                        case "1":
                            sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,m.inout,0 AS InSchool,m.machine_sn,'' AS QyNO,
                    m.MachineAlias,m.Id,'' AS PZNO,'machines'AS FromTable
                    FROM  machines  AS m  WHERE m.ID>0  and m.Deleted=0  AND m.devType=110 ";
                            break;
                        case "2":
                            sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0 AS inout,0 AS InSchool,m.machine_sn,c.QyNO,
                    m.MachineAlias,m.Id,m.PZNO,'machines'AS FromTable
                    FROM  machines  AS m left  JOIN cyQiYu AS c ON m.PZNO=c.QyNO WHERE m.ID>0  and m.Deleted=0  AND m.devType=110";
                            break;
                        case "3":
                            sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,inout,InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable
                    from vv_machines m where [db_name] !='S1000'  AND  m.devType=110 and m.Deleted=0 ";
                            break;
                        case "4":
                            sql = string.Format(@"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0 AS inout,0 AS InSchool,m.machine_sn,c.QyNO,
                    m.MachineAlias,m.Id,m.PZNO,'machines'AS FromTable
                    FROM  {0}machines  AS m left  JOIN {0}cyQiYu AS c ON m.PZNO=c.QyNO WHERE m.ID>0  and m.Deleted=0  AND m.devType=110", this.dbName);
                            break;
                    }
                    da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                    DataRow dr = null;
                    DataRow[] drs = null;
                    if (da.Rows.Count > 0)
                    {
                        Model.LTPCache _LTPCacheInfo = new Model.LTPCache();
                        for (int i = 0; i < da.Rows.Count; i++)
                        {
                            dr = da.Rows[i];
                            _LTPCacheInfo = new Model.LTPCache();
                            _LTPCacheInfo.Area = dr["Area"].ToString();
                            _LTPCacheInfo.AreaName = dr["AreaName"].ToString();
                            if (this.SiteAndAttendance.Equals("1"))
                            {
                                // Mode "1" requires Area to be an integer, because it doubles as
                                // the department id that GetAllCommand filters on.
                                _LTPCacheInfo.DeptID = int.Parse(_LTPCacheInfo.Area);
                            }

                            _LTPCacheInfo.devType = int.Parse(dr["devType"].ToString());
                            _LTPCacheInfo.devTypeUse = dr["devTypeUse"].ToString();
                            if (!this.SiteAndAttendance.Equals("2"))
                            {
                                _LTPCacheInfo.inout = int.Parse(dr["inout"].ToString());

                                // Outside mode "2", devices with devTypeUse "5" also keep their
                                // PZNO in wz.
                                if (_LTPCacheInfo.devTypeUse.Equals("5"))
                                {
                                    _LTPCacheInfo.wz = dr["PZNO"].ToString();
                                }
                            }
                            // inout is read again for every mode; the mode "2" query supplies 0
                            // for it.
                            _LTPCacheInfo.inout = int.Parse(dr["inout"].ToString());
                            _LTPCacheInfo.machine_sn = dr["machine_sn"].ToString();
                            _LTPCacheInfo.MachineAlias = dr["MachineAlias"].ToString();
                            _LTPCacheInfo.PZNO = dr["PZNO"].ToString();
                            _LTPCacheInfo.ID = int.Parse(dr["ID"].ToString());
                            _LTPCacheInfo.InSchool = int.Parse(dr["InSchool"].ToString());
                            _LTPCacheInfo.FromTable = dr["FromTable"].ToString();
                            _LTPCacheInfo.DBName = this.dbNameDesc;
                            // MachinesProduct is set to Ordinary when DBUtility.Util.IsYuFan
                            // accepts the serial; otherwise it keeps its default.
                            if (DBUtility.Util.IsYuFan(_LTPCacheInfo.machine_sn))
                            {
                                _LTPCacheInfo.MachinesProduct = Model.EnuMachinesProduct.Ordinary.ToString();
                            }
                            listLTPCache.Add(_LTPCacheInfo);
                        }
                    }

                    // The device list is cached for five minutes per database. Pass refresh=true to
                    // reload it before then.
                    LTP.Common.DataCache.SetCache(key, listLTPCache, DateTime.Now.AddMinutes(5), TimeSpan.Zero);

                }
                catch (Exception ex)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("获取设备信息异常，信息如下:{0}", ex.Message), dbNameDesc);
                }
            }
            return listLTPCache;
        }

        /// <summary> 
        /// 获取指令
        /// </summary> 
        public DataTable GetAllCommand(Model.LTPCache _LTPCacheInfo)
        {
            // Stores the device on the instance, because the mode "1" query below reads DeptID
            // from this field.
            LTPCacheInfo = _LTPCacheInfo;

            DataTable da = new DataTable();
            string sql = "";
            if (this.SiteAndAttendance == "1")
            {
                // Mode "1" returns pending (OperSing 0) commands other than 201 for this device
                // and department, in ID order. A command tied to a person waits until that person
                // has a guid and has been uploaded since their last change (ModifyTime <=
                // UP_Time_WO). Commands without a person pass.
                sql = string.Format(@"SELECT  mp.ID AS comid,mp.CommandNum AS comtype ,mp.EmpID,mp.EmpName AS name,mc.devType,mp.CommandNum,mp.machine_sn,mc.MachineAlias,mc.Area,'' as start,'' as endtime,
                mp.kaoqinhao AS user_id,EF.Shenfenzheng AS id_card,ef.UP_GuID_WO AS personGuid,ef.EmpPhotoNow,ef.UP_Error_WO,ma.EmpCard,ef.UP_Status_WO
                FROM MachineOperComm mp 
                INNER JOIN Machines mc ON mp.MachineID=mc.ID
                left JOIN EmpInfo ef  ON mp.EmpID=ef.EmpId 
                left JOIN MachineUser ma ON ma.EmpId=ef.EmpId 
                where mp.OperSing=0 and mc.machine_sn='{0}' and  mc.devType={1} AND mc.Area='{2}' and mp.CommandNum !=201  
                AND ( ISNULL(ef.empid,0)=0  or ( ISNULL(ef.UP_GuID_WO,'')<>'' and (ef.ModifyTime<=ef.UP_Time_WO OR ef.ModifyTime<=ef.UP_Time_WO) and ef.empid >0))
                order by  mp.ID", EscapeSql(_LTPCacheInfo.machine_sn), _LTPCacheInfo.devType, this.LTPCacheInfo.DeptID);
                da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
            }
            else
            {
                // The other modes return only commands whose EmpID matches a person, through the
                // inner join. The rows also carry photo bytes, card, enroll type and the bTime and
                // eTime columns of the linked wmAcTime row, with TimeID defaulting to 1, ordered
                // by FK descending and then ID.
                sql = string.Format(@" SELECT   mp.ID AS comid,mp.CommandNum AS comtype ,mp.EmpID,mp.EmpName AS name,mc.devType,mp.CommandNum,mp.machine_sn,mc.MachineAlias,ef.UP_GuID_WO AS personGuid,
                mp.kaoqinhao AS user_id,ef.cardnumber AS ic,EF.Shenfenzheng AS id_card,r.ByteData AS face_template,'' as finger_template,ma.yzfs AS enroll_type,'' as start,'' as endtime,
                isnull(TimeID,1) as TimeID,CONVERT(VARCHAR(8),bTime1,108) as bTime1,CONVERT(VARCHAR(8),bTime2,108) as bTime2,CONVERT(VARCHAR(8),bTime3,108) as bTime3,
                CONVERT(VARCHAR(8),eTime1,108) as eTime1,CONVERT(VARCHAR(8),eTime2,108) as eTime2,CONVERT(VARCHAR(8),eTime3,108) as eTime3,ef.UP_Error_WO,ma.EmpCard,ef.UP_Status_WO
                FROM {1}MachineOperComm mp 
                INNER JOIN {1}Machines mc ON mp.MachineID=mc.ID
                INNER JOIN {1}EmpInfo ef  ON mp.EmpID=ef.EmpId 
                left JOIN {1}RsEmpPhoto r ON ef.EmpId=r.EmpID 
                left JOIN {1}MachineUser ma ON ma.EmpId=ef.EmpId 
                left JOIN {1}wmAcTime time ON mp.TimeID=time.ID 
                where mp.OperSing=0 and mc.machine_sn='{0}' and  mc.devType={2}  and mp.CommandNum !=201 
                order by  ef.FK desc, mp.ID", EscapeSql(_LTPCacheInfo.machine_sn), dbName, _LTPCacheInfo.devType);
                da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
            }

            return da;
        }

        /// <summary> 
        /// 获取开门指令command 201
        /// </summary> 
        public DataTable GetOpenDoorCommand()
        {
            // Returns pending command 201 rows for devType 110 devices across all devices, in ID
            // order. GetAllCommand leaves these out, and GetOpenDoor handles them on its own.
            DataTable da = new DataTable();
            string sql = "";
            if (this.SiteAndAttendance == "1")
            {
                sql = string.Format(@"SELECT  mp.ID AS comid,mp.CommandNum AS comtype ,mp.EmpName AS name,mc.devType,mp.CommandNum,mp.machine_sn,mc.MachineAlias,mc.Area,'' as start,'' as endtime,mp.CreaterTime
                FROM MachineOperComm mp 
                INNER JOIN Machines mc ON mp.MachineID=mc.ID
                WHERE mp.CommandNum=201 AND mc.devType=110 and mp.OperSing=0 
                order by  mp.ID");
                da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
            }
            else
            {
                sql = string.Format(@"SELECT  mp.ID AS comid,mp.CommandNum AS comtype ,mp.EmpName AS name,mc.devType,mp.CommandNum,mp.machine_sn,mc.MachineAlias,mc.Area,'' as start,'' as endtime,mp.CreaterTime
                FROM {0}MachineOperComm mp 
                INNER JOIN {0}Machines mc ON mp.MachineID=mc.ID
                WHERE mp.CommandNum=201 AND mc.devType=110 and mp.OperSing=0  
                order by  mp.ID", dbName);
                da = DBUtility.DbHelperSQL.Query(sql).Tables[0];
            }

            return da;
        }

        /// <summary>
        /// Copies at most TopItem rows with the given CommandNum into a table of the same schema,
        /// sets date ranges for 101, 102 and 203, then keeps only the columns listed for that
        /// command. TopItem 5 with three matching rows returns three rows, and TopItem 0 returns
        /// none. The date and comtype writes also change the rows of oDT, since Select returns
        /// those rows; 203 goes ten days back and is relabelled as comtype 102. Commands outside
        /// the lists keep every column, and a null oDT gives an empty table without columns.
        /// </summary>
        public static DataTable DtSelectTop(int TopItem, int CommandNum, DataTable oDT)
        {
            if (oDT == null)
            {
                return new DataTable();
            }
            DataTable dtTem = oDT.Clone();
            if (oDT.Rows.Count == 0) { return dtTem; }

            DataRow[] drs = oDT.Select(string.Format("CommandNum='{0}'", CommandNum));
            int j = drs.Length;
            DataRow dr = null;

            for (int i = 0; i < TopItem; i++)
            {
                if (i > j - 1) continue;
                dr = drs[i];
                //101代表六个月，102两个月
                if (CommandNum == 101)
                {
                    dr["start"] = DateTime.Today.AddMonths(-6).ToString("yyyy-MM-01");
                    dr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd");
                }
                else if (CommandNum == 102)
                {
                    dr["start"] = DateTime.Today.AddMonths(-2).ToString("yyyy-MM-01");
                    dr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd");
                }
                else if (CommandNum == 203)
                {
                    dr["start"] = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");
                    dr["endtime"] = DateTime.Today.ToString("yyyy-MM-dd");
                    drs[i]["comtype"] = 102;
                }
                dtTem.ImportRow(drs[i]);
            }

            List<string> outColumns = new List<string>();
            if (CommandNum == 107 || CommandNum == 100 || CommandNum == 114 || CommandNum == 119 || CommandNum == 133 || CommandNum == 117)
            {
                outColumns.Add("comid");
                outColumns.Add("comtype");
            }
            else
                if (CommandNum == 106 || CommandNum == 103)
                {
                    outColumns.Add("comid");
                    outColumns.Add("comtype");
                    outColumns.Add("name");
                    outColumns.Add("user_id");
                }
                else if (CommandNum == 102 || CommandNum == 101)//拉取 2个月，6个月记录
                {
                    outColumns.Add("comid");
                    outColumns.Add("comtype");
                    outColumns.Add("start");
                    outColumns.Add("endtime");
                }
                else if (CommandNum == 105)
                {
                    outColumns.Add("comid");
                    outColumns.Add("comtype");
                    outColumns.Add("name");
                    outColumns.Add("user_id");
                    outColumns.Add("ic");
                    outColumns.Add("id_card");
                    outColumns.Add("enroll_type");
                    outColumns.Add("face_template");
                    outColumns.Add("finger_template");
                    outColumns.Add("EmpPhotoNow");
                    if (oDT.Columns.Contains("TimeID"))
                    {
                        outColumns.Add("TimeID");
                        outColumns.Add("bTime1");
                        outColumns.Add("bTime2");
                        outColumns.Add("bTime3");
                        outColumns.Add("eTime1");
                        outColumns.Add("eTime2");
                        outColumns.Add("eTime3");
                    }
                }

            if (outColumns.Count > 0)
            {
                string col = "";
                for (int c = dtTem.Columns.Count - 1; c >= 0; c--)
                {
                    col = dtTem.Columns[c].ColumnName;
                    if (!outColumns.Contains(col)) dtTem.Columns.Remove(col);
                }
            }
            return dtTem;
        }
        /// <summary>
        /// Pads src to len by adding addC (len minus the length of src) times: after src when
        /// isAppend is true, before it otherwise. ("7", 3, "0", false) gives "007", and a src
        /// already len long or longer comes back unchanged. A two-character addC can overshoot:
        /// ("7", 3, "ab", true) gives "7abab". A null src is treated as empty.
        /// </summary>
        public static string formatTxt(string src, int len, string addC, bool isAppend)
        {
            if (src == null || src == "") src = "";
            string keyvalue = src;
            int k = len - keyvalue.Length;
            for (int i = 0; i < k; i++)
            {
                if (isAppend) keyvalue += addC; else { keyvalue = addC + keyvalue; }
            }
            return keyvalue;
        }
        /// <summary> 
        /// 新增指定用户指令command 105
        /// </summary> 
        public void GetAddempsItem(string sn, string name, string iccard, int EmpID, string error, int UP_Status_WO, DataRow dr)
        {
            // Handles command 105. It binds an existing platform person to the device through the
            // device/person URL with type 1 and then records the result with Updata.
            string personGuid = "";
            string empName = "";
            string url = "";
            string body = "";
            string result = "";
            int comid = int.Parse(dr["comid"].ToString());
            empName = dr["name"].ToString();
            personGuid = dr["personGuid"].ToString().Trim();
            url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/person/{2}/type/{3}",
                    this.yf_AppId, sn, personGuid, 1);
            try
            {
                // Without a guid, a person whose add already failed (error recorded, status not 1)
                // fails the command with that error in the remark. Without a recorded error the
                // command is left pending with OperSing 0, so it runs again after the add pass has
                // had its chance.
                if (personGuid == "" && error != "" && UP_Status_WO != 1)
                {
                    this.Updata(-100, comid, "人员未新增到WO平台" + (error == "" ? "" : ",人员新增错误:" + error));
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}上传指定用户{2}失败，原因如下:人员未新增到WO平台", sn, name, empName), dbNameDesc);
                    return;
                }
                else
                    if (personGuid == "" && error == "" && UP_Status_WO != 1)
                    {
                        this.Updata(0, comid, "人员未新增到WO平台");
                        return;
                    }

                //检测WO是否已经有照片
                WOBLL.EmpQueryObj.Root eqRet = this.PushEmpQueryCache(empName, personGuid);
                // hasPhoto only changes the remark text. It comes from the cached person query and
                // needs a non-blank faceUrl on the first face.
                bool hasPhoto = false;
                if (eqRet != null && eqRet.code == "WO_SUS1000" && eqRet.data != null)
                {
                    if (eqRet.data.faces != null && eqRet.data.faces.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(eqRet.data.faces[0].faceUrl))
                        {
                            hasPhoto = true;
                        }
                    }
                }
                // The body is empty because both the person and the device are named in the URL.
                result = this.PostData(url, "PUT", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(result);
                if (ret.result == 1)
                {
                    if (hasPhoto)
                    {
                        this.Updata(1, comid, "人员注册成功，照片注册成功"); //通知回传状态
                    }
                    else
                    {
                        this.Updata(1, comid, "人员注册成功，但是WO平台无照片"); //通知回传状态
                    }

                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}上传指定用户{2}成功", sn, name, empName), dbNameDesc);
                }
                else
                {
                    if (ret.msg.IndexOf("person") >= 0 && ret.msg.IndexOf("not") >= 0 && ret.msg.IndexOf("exist") >= 0)
                    {
                        this.Updata(0, comid, "人员未新增到WO平台");
                        // The platform no longer knows this guid. Status goes back to -1 with the
                        // error count at 0 and the guid cleared, so the add pass registers the
                        // person again. The command itself stays pending (0) rather than failed.
                        this.IniEmpUpStatusAdnGUID(EmpID);
                    }
                    else
                    {
                        this.Updata(-100, comid, ret.msg + (error == "" ? "" : ",人员新增错误:" + error));
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}上传指定用户{2}失败，URL:{3},错误信息如下:{4}", sn, name, empName, url, ret.msg), dbNameDesc);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Updata(-100, comid, "指令执行异常");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}上传指定用户{2}异常，URL:{3},错误信息如下:{4}", sn, name, empName, url, ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 重采记录
        /// </summary> 
        public void GetDownjl(string sn, string name, DataRow dr)
        {
            // Handles 101, 102 and 203. It asks the platform to resend the device's recognition
            // records for the start and endtime values that the dispatcher wrote into the row.
            string url = "";
            string body = "";
            string result = "";
            int comid = int.Parse(dr["comid"].ToString());
            url = string.Format(Util.WOUrl + "/v1/{0}/recognition/retry", this.yf_AppId);
            try
            {
                System.Collections.Generic.Dictionary<string, string> br = new System.Collections.Generic.Dictionary<string, string>();
                br.Add("deviceKey", sn);
                br.Add("recognitionType", "1");
                br.Add("startTime", dr["start"].ToString());
                br.Add("endTime", dr["endtime"].ToString());
                string bodyBr = string.Format("{{\"deviceKey\":\"{0}\",\"recognitionType\":\"{1}\",\"startTime\":\"{2}\",\"endTime\":\"{3}\"}}", sn, 1, dr["start"].ToString()
                     , dr["endtime"].ToString());
                string text = this.PostData(url, "POST", bodyBr, this.token);
                ReturnObj ret = JsonConvert.DeserializeObject<ReturnObj>(text);
                // The request is also written to the secondary log, with the token shown as ***
                // instead of its value.
                LogManage.WriteLog11(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0} 令牌-{1} \r\n URL:{2}  \r\n JSON: {3}", sn, "***", url, bodyBr));
                if (ret.result == 1)
                {
                    this.Updata(1, comid, "重采记录指令已通知WO平台"); //通知回传状态
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-重采记录指令已通知WO平台", sn), dbNameDesc);
                }
                else
                {
                    this.Updata(-100, comid, ret.msg);
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-重采记录指令通知WO平台失败，URL:{1},错误信息如下:{2}", sn, url, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                this.Updata(-100, comid, "指令执行异常");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-重采记录指令通知WO平台异常，URL:{1},错误信息如下:{2}", sn, url, ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 删除指定用户指令command 106
        /// </summary> 
        public void GetDeleteempsItem(string sn, string name, int EmpID, string error, DataRow dr)
        {
            // Handles command 106. It removes the person's binding to the device with a DELETE on
            // the same URL shape that command 105 uses.
            string personGuid = "";
            string empName = "";
            string url = "";
            string body = "";
            string result = "";
            int comid = int.Parse(dr["comid"].ToString());
            empName = dr["name"].ToString();
            personGuid = dr["personGuid"].ToString();
            url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/person/{2}/type/{3}",
                    this.yf_AppId, sn, personGuid, 1);
            try
            {
                // A missing guid together with a recorded add error fails the command at once,
                // without a request.
                if (personGuid == "" && error != "")
                {
                    this.Updata(-100, comid, "人员未新增到WO平台" + (error == "" ? "" : ",人员新增错误:" + error));
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除指定用户{2}失败，原因如下:人员未新增到WO平台", sn, name, empName), dbNameDesc);
                    return;
                }
                result = this.PostData(url, "DELETE", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(result);
                if (ret.result == 1)
                {
                    this.Updata(1, comid, "指令执行成功");
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}删除指定用户{2}成功, {3}", sn, name, empName, url), dbNameDesc);
                }
                else
                {
                    this.Updata(-100, comid, ret.msg + (error == "" ? "" : ",人员新增错误:" + error));
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除指定用户{2}失败，信息如下:{3}, {4}", sn, name, empName, ret.msg, url), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                this.Updata(-100, comid, "指令执行异常");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除指定用户{2}异常，信息如下:{3}", sn, name, empName, ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 删除全部用户指令command 107
        /// </summary> 
        public void GetDeleteallemps(string sn, string name, DataRow dr)
        {
            // Handles command 107. A DELETE on the device's type-1 person collection removes the
            // device's bindings in one call, and OperSing becomes 1 or -100 from the result.
            string url = "";
            string body = "";
            string result = "";
            int comid = int.Parse(dr["comid"].ToString());
            url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/person/type/1"
                , this.yf_AppId, sn);
            try
            {
                result = this.PostData(url, "DELETE", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(result);
                if (ret.result == 1)
                {
                    this.Updata(1, comid, "指令执行成功");
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}删除全部用户成功", sn, name), dbNameDesc);
                }
                else
                {
                    this.Updata(-100, comid, ret.msg);
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除全部用户失败，信息如下:{2}", sn, name, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                this.Updata(-100, comid, "指令执行异常");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除全部用户异常，信息如下:{2}", sn, name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 设备授权
        /// </summary> 
        public void GetDevEmps(string sn, string name, DataRow dr)
        {
            // Handles command 133. It rebuilds the local MachineEmp list of the persons authorized
            // on the device from the platform's paged authorization list.
            string url = "";
            string result = "";
            string uid = "";
            string sql = "";
            string Idcard = "";
            string ic = "";
            string idCardNo = "";
            int deptId = 0;
            // Pages of 30 are read from index 1, for at most 199 pages, which is 5970 persons.
            int pageLength = 30;
            int comid = int.Parse(dr["comid"].ToString());
            bool isSuccess = true;
            string failureMsg = "";
            Model.GetDevsUser _GetDevsUser = new Model.GetDevsUser();
            int area = 0;
            if (this.SiteAndAttendance.Equals("1"))
            {
                area = int.Parse(dr["Area"].ToString());
                // The device's local rows are deleted before paging starts, so after a failure
                // partway through, the table holds only the pages already read.
                sql = string.Format("delete dbo.MachineEmp where machine_sn='{0}' ", EscapeSql(sn));
                DbHelperSQL.ExecuteSql(sql);
            }
            else
            {
                sql = string.Format("delete {1}MachineEmp where machine_sn='{0}' ", EscapeSql(sn), this.dbName);
                DbHelperSQL.ExecuteSql(sql);
            }
            string personGuid = "";
            int total = 0;

            for (int i = 1; i < 200; i++)
            {
                try
                {
                    url = string.Format(Util.WOUrl + "/v1/{0}/person/authorization?deviceKey={1}&index={2}&length={3}",
                        this.yf_AppId, sn, i, pageLength);
                    result = this.GetData(url, this.token);
                    WOBLL.DevEmpInfo.Root ret = JsonConvert.DeserializeObject<WOBLL.DevEmpInfo.Root>(result);
                    if (ret.result == 1 && ret.data != null)
                    {
                        if (ret.data.total > 0 && ret.data.content.Count > 0)
                        {
                            // total counts the rows received, and the loop stops once it reaches
                            // the platform's total. With a total of 65 the pages bring it to 30,
                            // 60 and 65, and the next page ends the loop either through this check
                            // or through its empty content.
                            if (total >= ret.data.total) break;
                            else total = total + ret.data.content.Count;
                            for (int c = 0; c < ret.data.content.Count; c++)
                            {
                                idCardNo = "";
                                sql = "";
                                Idcard = "";
                                ic = "";
                                deptId = 0;
                                WOBLL.DevEmpInfo.ContentItem ctit = ret.data.content[c];
                                personGuid = ctit.personGuid;
                                List<WOBLL.DevEmpInfo.FaceOutputsItem> faceOutputs = ctit.faceOutputs;
                                _GetDevsUser = new Model.GetDevsUser();
                                _GetDevsUser.comid = comid.ToString();
                                _GetDevsUser.name = ctit.personName;
                                _GetDevsUser.sn = sn;


                                if (this.SiteAndAttendance.Equals("1"))
                                {
                                    // DAL.cache fills the department, ID card number, card and uid
                                    // for the guid from local data; mode "1" looks within the
                                    // device's Area.
                                    DAL.cache.GetGongDiEmpWO(area, personGuid, ref deptId, ref idCardNo, ref ic, ref uid);
                                }
                                else
                                {
                                    DAL.cache.GetBSEmpWO(this.dbName, personGuid, ref idCardNo, ref ic, ref uid);
                                }
                                // Without a local uid, the platform guid is stored in Kaoqinhao
                                // instead.
                                if (uid == "")
                                {
                                    _GetDevsUser.user_id = personGuid;
                                }
                                else
                                {
                                    _GetDevsUser.user_id = uid;
                                }
                                if (faceOutputs != null && faceOutputs.Count > 0)
                                {
                                    // hasface is the number of face outputs with state 3, as text,
                                    // and "0" when there are no face outputs.
                                    var c1 = from f in faceOutputs
                                             where (f.state == 3)
                                             select f;
                                    if (c1.ToList().Count > 0)
                                    {
                                        _GetDevsUser.hasface = c1.ToList().Count.ToString();
                                    }
                                    else
                                    {
                                        _GetDevsUser.hasface = "0";
                                    }

                                }
                                else
                                {
                                    _GetDevsUser.hasface = "0";
                                }
                                // The Idcard column receives the ID card number the local lookup
                                // found (Shenfenzheng), not one read from the platform.
                                _GetDevsUser.Idcard = idCardNo;
                                _GetDevsUser.ic = ic;

                                if (this.SiteAndAttendance.Equals("1"))
                                {
                                    // Mode "1" also stores the device Area as DeptID. AddTime is
                                    // the local clock written as text.
                                    sql = string.Format("INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}')",
                                    EscapeSql(_GetDevsUser.sn), EscapeSql(_GetDevsUser.user_id), EscapeSql(_GetDevsUser.name), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), EscapeSql(_GetDevsUser.ic), EscapeSql(_GetDevsUser.Idcard), area, EscapeSql(_GetDevsUser.hasface));
                                    DbHelperSQL.ExecuteSql(sql);
                                }
                                else
                                {
                                    sql = string.Format("INSERT INTO {7}MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}')",
                                    EscapeSql(_GetDevsUser.sn), EscapeSql(_GetDevsUser.user_id), EscapeSql(_GetDevsUser.name), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), EscapeSql(_GetDevsUser.ic), EscapeSql(_GetDevsUser.Idcard),
                                    EscapeSql(_GetDevsUser.hasface), this.dbName);
                                    DbHelperSQL.ExecuteSql(sql);
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("获取设备{0}-{1}授权用户成功", sn, name), dbNameDesc);
                    }
                    else
                    {
                        // A page with a non-success result marks the command failed, but paging
                        // goes on. An exception marks it failed and stops paging.
                        isSuccess = false;
                        failureMsg = ret.msg;
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("获取设备{0}-{1}授权用户失败，信息如下:{2}", sn, name, ret.msg), dbNameDesc);
                    }
                }
                catch (Exception e)
                {
                    isSuccess = false;
                    failureMsg = "指令执行异常";
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("获取设备{0}-{1}授权用户异常，信息如下:{2}", sn, name, e.Message), dbNameDesc);
                    break;
                }
                finally
                {
                }
            }
            // One Updata per command after paging: 1 if no page failed, otherwise -100 with the
            // last failure message.
            if (isSuccess)
            {
                this.Updata(1, comid, "指令执行成功");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("获取设备{0}-{1}授权用户成功", sn, name), dbNameDesc);
            }
            else
            {
                this.Updata(-100, comid, failureMsg);
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}删除全部用户失败，信息如下:{2}", sn, name, failureMsg), dbNameDesc);
            }

        }

        /// <summary> 
        /// 重启设备
        /// </summary> 
        public void GetStartdev(string sn, string name, DataRow dr)
        {
            // Handles command 114. It asks the platform to restart the device, and OperSing
            // becomes 1 or -100 from the result.
            string url = "";
            string body = "";
            string result = "";
            int comid = int.Parse(dr["comid"].ToString());
            url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/restart"
                , this.yf_AppId, sn);
            try
            {
                result = this.PostData(url, "PUT", body, this.token);
                ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(result);
                if (ret.result == 1)
                {
                    this.Updata(1, comid, "指令执行成功");
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}重启成功", sn, name), dbNameDesc);
                }
                else
                {
                    this.Updata(-100, comid, ret.msg);
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}重启失败，信息如下:{2}", sn, name, ret.msg), dbNameDesc);
                }
            }
            catch (Exception ex)
            {
                this.Updata(-100, comid, "指令执行异常");
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}重启异常，信息如下:{2}", sn, name, ex.Message), dbNameDesc);
            }
            finally
            {
            }
        }

        /// <summary> 
        /// 远程开门
        /// </summary> 
        public void GetOpenDoor()
        {
            // Works through the pending command 201 rows across devices in one pass, separately
            // from SendMacCommand, posting type 1 to each device's interactive endpoint.
            DataTable da = this.GetOpenDoorCommand();
            string sn = "";
            string name = "";
            int comid = 0;
            System.DateTime comTime = default(System.DateTime);
            System.DateTime iniTime = default(System.DateTime);
            for (int i = 0; i < da.Rows.Count; i++)
            {
                sn = da.Rows[i]["machine_sn"].ToString();
                name = da.Rows[i]["MachineAlias"].ToString();
                comid = int.Parse(da.Rows[i]["comid"].ToString());
                string url = "";
                string body = "{\"type\":1}";
                string retData = "";

                url = string.Format(Util.WOUrl + "/v1/{0}/device/{1}/interactive",
                    this.yf_AppId, sn);
                try
                {
                    // Only open-door commands created within the last 60 seconds are sent. For
                    // example, a command created 90 s ago is marked -100.
                    iniTime = System.DateTime.Now.AddSeconds(-60);
                    // DateTime.Parse reads CreaterTime in the current culture. A value it cannot
                    // parse goes to the catch, which marks the command -100.
                    comTime = System.DateTime.Parse(da.Rows[i]["CreaterTime"].ToString());
                    if (comTime < iniTime)
                    {
                        this.Updata(-100, comid, "开门指令已超时60秒");
                        continue;
                    }
                    retData = this.PostData(url, "POST", body, this.token);
                    ReturnObjInfo<MacData> ret = JsonConvert.DeserializeObject<ReturnObjInfo<MacData>>(retData);
                    if (ret.result == 1)
                    {
                        this.Updata(1, comid, "指令执行成功");
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设备{0}-{1}远程开门成功", sn, name), dbNameDesc);
                    }
                    else
                    {
                        this.Updata(-100, comid, ret.msg);
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}远程开门失败，信息如下:{2}", sn, name, ret.msg), dbNameDesc);
                    }
                }
                catch (Exception ex)
                {
                    this.Updata(-100, comid, "指令执行异常");
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("新增设备{0}-{1}远程开门异常，信息如下:{2}", sn, name, ex.Message), dbNameDesc);
                }
                finally
                {
                }
            }
        }

        /// <summary> 
        /// 上传更新状态
        /// </summary> 
        public int Updata(int newOperSing, int comid, string remark)
        {
            // Sets a command's OperSing, remark and OperTime and returns the ExecuteSql result.
            // The callers use 1 for done, -100 for failed and 0 to leave the command pending,
            // which GetAllCommand selects again. Single quotes are removed from the remark rather
            // than doubled, so "it's" is stored as "its".
            if (remark == null) remark = "";
            string sql = "";
            if (this.SiteAndAttendance.Equals("1"))
            {
                sql = string.Format("UPDATE  dbo.MachineOperComm SET OperSing={0},remark='{1}',OperTime='{3}' WHERE  ID={2}",
                newOperSing, remark.Replace("'", ""), comid, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                sql = string.Format("UPDATE  {3}MachineOperComm SET OperSing={0},remark='{1}',OperTime='{4}' WHERE ID={2}",
                    newOperSing, remark.Replace("'", ""), comid, this.dbName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return DbHelperSQL.ExecuteSql(sql);
        }
        public int IniEmpUpStatus(int EmpID)
        {
            // Puts the person back to status -1 with a zero error count. The add pass selects them
            // again only if their guid is also empty.
            string sql = "";
            if (this.SiteAndAttendance.Equals("1"))
            {

                sql = string.Format("UPDATE dbo.EmpInfo SET UP_Status_WO=-1, UP_Times_WO=0 WHERE EmpID={0} ", EmpID);
            }
            else
            {
                sql = string.Format("UPDATE  {0}EmpInfo SET UP_Status_WO=-1, UP_Times_WO=0 WHERE EmpID={1} ", this.dbName, EmpID);
            }
            return DbHelperSQL.ExecuteSql(sql);
        }
        /// <summary>
        /// As IniEmpUpStatus, and the guid is cleared so the add pass registers the person anew.
        /// </summary>
        public int IniEmpUpStatusAdnGUID(int EmpID)
        {
            string sql = "";
            if (this.SiteAndAttendance.Equals("1"))
            {
                sql = string.Format("UPDATE dbo.EmpInfo SET UP_Status_WO=-1, UP_Times_WO=0, UP_GuID_WO='' WHERE EmpID={0} ", EmpID);
            }
            else
            {
                sql = string.Format("UPDATE  {0}EmpInfo SET UP_Status_WO=-1, UP_Times_WO=0, UP_GuID_WO=''  WHERE EmpID={1} ", this.dbName, EmpID);
            }
            return DbHelperSQL.ExecuteSql(sql);
        }
        #endregion

        #region
        public void CreateHSUpload(string dbName)
        {
            // Adds the SysType 5 Mac_HSUpload parameter with value '0' when no such row exists, so
            // running it again changes nothing. The dbName parameter, not the field, decides the
            // database prefix.
            string sql = string.Format(@"IF NOT EXISTS (select * from {0}[SysParam] where SysType=5 and paraname= 'Mac_HSUpload' )
            begin
	            INSERT {0}[SysParam] ([SysType],[ParaName],[ParaValue]) VALUES ( 5,'Mac_HSUpload','0')
            end", dbName == "" ? "" : string.Format("[{0}].dbo.", dbName));
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }

        public bool HSUploadOpen(string dbName)
        {
            // Returns true only when the Mac_HSUpload value is exactly "1"; a missing row or any
            // other value gives false. The result is cached for five minutes under a key built
            // from the field dbNameDesc, while the SQL uses the dbName parameter, so both must
            // name the same database. An exception returns false and caches nothing.
            string key = "HSUploadOpen_MacHS";
            if (this.dbNameDesc != "")
            {
                key = "HSUploadOpen_MacHS" + this.dbNameDesc;
            }
            bool isOpen = false;
            object obj = LTP.Common.DataCache.GetCache(key);
            if (obj != null)
            {
                isOpen = (bool)obj;
            }
            else
            {
                try
                {
                    string sql = string.Format("select [ParaValue] from {0}[SysParam] where SysType=5 and paraname= 'Mac_HSUpload'", dbName == "" ? "" : string.Format("[{0}].dbo.", dbName));
                    object paraValue = DBUtility.DbHelperSQL.GetSingle(sql);
                    if (paraValue == null) isOpen = false; else { isOpen = (paraValue.ToString() == "1") ? true : false; };
                    DataCache.SetCache(key, isOpen, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                }
                catch (Exception)
                {
                }
            }
            return isOpen;
        }

        public void CreateUPCol(string tableName, string dbName, ref string col_updatetime, ref string col_status)
        {
            // The column names are built from the fixed platform suffix WO, giving UP_Status_WO
            // and UP_Time_WO. Several queries in this class spell these names out, so the suffix
            // and those queries must agree.
            string platform = "WO";
            col_status = string.Format("UP_Status_{0}", platform);
            col_updatetime = string.Format("UP_Time_{0}", platform);
            //设备状态
            string col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1)
            end ", tableName, col_status, dbName);
            // The status column is created as int not null with default -1, so existing and new
            // rows start as not yet added, and the add pass selects them.
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //设备时间戳
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime
            end ", tableName, col_updatetime, dbName);
            // UP_Time is nullable. While it is NULL, comparisons such as ModifyTime > UP_Time are
            // not true, so the update and delete selections match a row only after some pass has
            // stamped it.
            DBUtility.DbHelperSQL.ExecuteSql(col);

            //修改时间戳机制,避免修改命令逻辑
            col = string.Format(@"IF NOT EXISTS (select * from {1}syscolumns where id=(select id from {1}sysobjects where name='{0}') and name= 'ModifyTime' )
            begin
                alter table {1}{0} add ModifyTime datetime not null default(getdate())
            end", tableName, dbName);
            // Only this overload, which the device passes use, adds ModifyTime with default
            // getdate(). The person queries read EmpInfo.ModifyTime, and no overload here creates
            // that column on EmpInfo.
            DBUtility.DbHelperSQL.ExecuteSql(col);
        }
        /// <summary>
        /// Adds the status and time columns plus a varchar(36) guid column, and returns the three
        /// names.
        /// </summary>
        public void CreateUPCol(string tableName, string dbName, ref string col_updatetime, ref string col_status, ref string wo_guid)
        {
            string platform = "WO";
            col_status = string.Format("UP_Status_{0}", platform);
            col_updatetime = string.Format("UP_Time_{0}", platform);
            wo_guid = string.Format("UP_GuID_{0}", platform);
            //设备状态
            string col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1) 
            end", tableName, col_status, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //设备时间戳
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime
            end", tableName, col_updatetime, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //WOID
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} varchar(36)
            end", tableName, wo_guid, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
        }
        /// <summary>
        /// Adds the counter UP_Times_WO as int not null with default 0, in addition to the guid,
        /// status and time columns. PushEmpDelete uses this overload.
        /// </summary>
        public void CreateUPCol(string tableName, string dbName, ref string col_updatetime, ref string col_status, ref string wo_guid, ref string errortimes)
        {
            string platform = "WO";
            col_status = string.Format("UP_Status_{0}", platform);
            col_updatetime = string.Format("UP_Time_{0}", platform);
            wo_guid = string.Format("UP_GuID_{0}", platform);
            errortimes = string.Format("UP_Times_{0}", platform);
            //设备状态
            string col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1) 
            end", tableName, col_status, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //设备时间戳
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime
            end", tableName, col_updatetime, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //WOID
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} varchar(36)
            end", tableName, wo_guid, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);

            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(0) 
            end", tableName, errortimes, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
        }
        /// <summary>
        /// Full variant used by the add and update passes. Its ref order puts the error column
        /// before the guid, unlike the six-argument overload, so callers must pass the arguments in
        /// this order.
        /// </summary>
        public void CreateUPCol(string tableName, string dbName, ref string col_updatetime, ref string col_status, ref string wo_error, ref string wo_guid, ref string errortimes)
        {
            string platform = "WO";
            col_status = string.Format("UP_Status_{0}", platform);
            col_updatetime = string.Format("UP_Time_{0}", platform);
            wo_guid = string.Format("UP_GuID_{0}", platform);
            errortimes = string.Format("UP_Times_{0}", platform);
            wo_error = string.Format("UP_Error_{0}", platform);
            //设备状态
            string col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1) 
            end", tableName, col_status, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //设备时间戳
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime
            end", tableName, col_updatetime, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);
            //WOID
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} varchar(36)
            end", tableName, wo_guid, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);

            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(0) 
            end", tableName, errortimes, dbName);
            DBUtility.DbHelperSQL.ExecuteSql(col);

            //上传错误信息
            col = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} varchar(150)
            end", tableName, wo_error, dbName);
            // The error text is varchar(150); messages written through PushEmpStausUpdate have to
            // fit that size.
            DBUtility.DbHelperSQL.ExecuteSql(col);
        }

        /// <summary>
        /// Platform reply whose data is a plain string. It is used for the auth reply, where data
        /// carries the token, and for the record-retry call.
        /// </summary>
        public class ReturnObj
        {
            private int _result;
            private string _code;
            private string _msg;
            private string _data;
            /// <summary>
            /// 1 means success throughout this class; PostData and GetData produce -99 on transport
            /// errors.
            /// </summary>
            public int result
            {
                get
                {
                    return this._result;
                }
                set
                {
                    this._result = value;
                }
            }
            public string code
            {
                get
                {
                    return this._code;
                }
                set
                {
                    this._code = value;
                }
            }
            public string msg
            {
                get
                {
                    return this._msg;
                }
                set
                {
                    this._msg = value;
                }
            }
            public string data
            {
                get
                {
                    return this._data;
                }
                set
                {
                    this._data = value;
                }
            }
        }

        /// <summary>
        /// Device record shape for the data field of device and face replies deserialized as
        /// ReturnObjInfo&lt;MacData&gt;.
        /// </summary>
        public class MacData
        {
            private string _appId;
            private string _deviceKey;
            private string _tag;
            private string _name;
            private int _state;
            private int _onlineState;
            private string _versionNo;
            private string _lastActiveTime;
            private string _createTime;
            private int _type;
            private int _recType;
            public string appId
            {
                get { return this._appId; }
                set { this._appId = value; }
            }
            public string deviceKey
            {
                get { return this._deviceKey; }
                set { this._deviceKey = value; }
            }
            public string tag
            {
                get { return this._tag; }
                set { this._tag = value; }
            }
            public string name
            {
                get { return this._name; }
                set { this._name = value; }
            }
            public int state
            {
                get { return this._state; }
                set { this._state = value; }
            }
            public int onlineState
            {
                get { return this._onlineState; }
                set { this._onlineState = value; }
            }
            public string versionNo
            {
                get { return this._versionNo; }
                set { this._versionNo = value; }
            }
            public string lastActiveTime
            {
                get { return this._lastActiveTime; }
                set { this._lastActiveTime = value; }
            }
            public string createTime
            {
                get { return this._createTime; }
                set { this._createTime = value; }
            }
            public int type
            {
                get { return this._type; }
                set { this._type = value; }
            }
            public int recType
            {
                get { return this._recType; }
                set { this._recType = value; }
            }
        }
        /// <summary>
        /// One entry of the online-state list; GetDevicOnline reads online from the first entry.
        /// </summary>
        public class MacOnline
        {
            private string _deviceKey;
            private bool _online;
            public string deviceKey
            {
                get { return this._deviceKey; }
                set { this._deviceKey = value; }
            }
            public bool online
            {
                get { return this._online; }
                set { this._online = value; }
            }
        }
        /// <summary>
        /// Paged shape with a total and a list of online entries.
        /// </summary>
        public class DataMacOnline
        {
            private int _total;
            private List<MacOnline> _content;
            public int total
            {
                get { return this._total; }
                set { this._total = value; }
            }
            public List<MacOnline> content
            {
                get { return this._content; }
                set { this._content = value; }
            }
        }
        /// <summary>
        /// Person record in replies to person calls; its guid is what the add pass stores in
        /// UP_GuID_WO.
        /// </summary>
        public class EmpData
        {
            private string _appId;
            private string _cardNo;
            private string _idCardNo;
            private string _createTime;
            private string _guid;
            private string _name;
            private string _phone;
            private string _tag;

            public string appId
            {
                get { return this._appId; }
                set { this._appId = value; }
            }
            public string cardNo
            {
                get { return this._cardNo; }
                set { this._cardNo = value; }
            }
            public string idCardNo
            {
                get { return this._idCardNo; }
                set { this._idCardNo = value; }
            }
            public string createTime
            {
                get { return this._createTime; }
                set { this._createTime = value; }
            }
            public string guid
            {
                get { return this._guid; }
                set { this._guid = value; }
            }
            public string name
            {
                get { return this._name; }
                set { this._name = value; }
            }
            public string phone
            {
                get { return this._phone; }
                set { this._phone = value; }
            }
            public string tag
            {
                get { return this._tag; }
                set { this._tag = value; }
            }
        }
        /// <summary>
        /// Generic reply wrapper. result, code and msg decide which branch the callers take, and
        /// data holds the typed payload, which is null in the -99 text built by PostData.
        /// </summary>
        public class ReturnObjInfo<T>
        {
            private int _result;
            private string _code;
            private string _msg;
            private T _data;
            public int result
            {
                get
                {
                    return this._result;
                }
                set
                {
                    this._result = value;
                }
            }
            public string code
            {
                get
                {
                    return this._code;
                }
                set
                {
                    this._code = value;
                }
            }
            public string msg
            {
                get
                {
                    return this._msg;
                }
                set
                {
                    this._msg = value;
                }
            }
            public T data
            {
                get
                {
                    return this._data;
                }
                set
                {
                    this._data = value;
                }
            }
        }
        /// <summary>
        /// Same as ReturnObjInfo&lt;T&gt;, except that data is a list, as in the online-state
        /// reply.
        /// </summary>
        public class ReturnObjInfoList<T>
        {
            private int _result;
            private string _code;
            private string _msg;
            private List<T> _data;
            public int result
            {
                get
                {
                    return this._result;
                }
                set
                {
                    this._result = value;
                }
            }
            public string code
            {
                get
                {
                    return this._code;
                }
                set
                {
                    this._code = value;
                }
            }
            public string msg
            {
                get
                {
                    return this._msg;
                }
                set
                {
                    this._msg = value;
                }
            }
            public List<T> data
            {
                get
                {
                    return this._data;
                }
                set
                {
                    this._data = value;
                }
            }
        }
        /// <summary>
        /// Shapes of the paged device authorization reply read by GetDevEmps: Root wraps Data, Data
        /// holds the total and one page of ContentItem, and each ContentItem carries its
        /// faceOutputs.
        /// </summary>
        public class DevEmpInfo
        {
            /// <summary>
            /// One face of an authorized person; GetDevEmps counts the entries with state 3 into
            /// hasface.
            /// </summary>
            public class FaceOutputsItem
            {
                private string _personGuid;
                private string _faceGuid;
                private string _faceUrl;
                private int _state;
                private string _msg;
                public string personGuid
                {
                    get
                    {
                        return this._personGuid;
                    }
                    set
                    {
                        this._personGuid = value;
                    }
                }
                public string faceGuid
                {
                    get
                    {
                        return this._faceGuid;
                    }
                    set
                    {
                        this._faceGuid = value;
                    }
                }
                public string faceUrl
                {
                    get
                    {
                        return this._faceUrl;
                    }
                    set
                    {
                        this._faceUrl = value;
                    }
                }
                public int state
                {
                    get
                    {
                        return this._state;
                    }
                    set
                    {
                        this._state = value;
                    }
                }
                public string msg
                {
                    get
                    {
                        return this._msg;
                    }
                    set
                    {
                        this._msg = value;
                    }
                }
            }
            /// <summary>
            /// One authorized person; GetDevEmps reads personName, personGuid and faceOutputs.
            /// </summary>
            public class ContentItem
            {
                private string _personName;
                private string _personGuid;
                private string _deviceName;
                private string _deviceKey;
                private int _deviceType;
                private int _recType;
                private string _createTime;
                private int _type;
                private int _state;
                private string _passTime;
                private string _permissionTime;
                private int _facePermission;
                private int _idCardPermission;
                private int _faceAndCardPermission;
                private int _idCardFacePermission;
                private List<FaceOutputsItem> _faceOutputs;
                public string personName
                {
                    get
                    {
                        return this._personName;
                    }
                    set
                    {
                        this._personName = value;
                    }
                }
                public string personGuid
                {
                    get
                    {
                        return this._personGuid;
                    }
                    set
                    {
                        this._personGuid = value;
                    }
                }
                public string deviceName
                {
                    get
                    {
                        return this._deviceName;
                    }
                    set
                    {
                        this._deviceName = value;
                    }
                }
                public string deviceKey
                {
                    get
                    {
                        return this._deviceKey;
                    }
                    set
                    {
                        this._deviceKey = value;
                    }
                }
                public int deviceType
                {
                    get
                    {
                        return this._deviceType;
                    }
                    set
                    {
                        this._deviceType = value;
                    }
                }
                public int recType
                {
                    get
                    {
                        return this._recType;
                    }
                    set
                    {
                        this._recType = value;
                    }
                }
                public string createTime
                {
                    get
                    {
                        return this._createTime;
                    }
                    set
                    {
                        this._createTime = value;
                    }
                }
                public int type
                {
                    get
                    {
                        return this._type;
                    }
                    set
                    {
                        this._type = value;
                    }
                }
                public int state
                {
                    get
                    {
                        return this._state;
                    }
                    set
                    {
                        this._state = value;
                    }
                }
                public string passTime
                {
                    get
                    {
                        return this._passTime;
                    }
                    set
                    {
                        this._passTime = value;
                    }
                }
                public string permissionTime
                {
                    get
                    {
                        return this._permissionTime;
                    }
                    set
                    {
                        this._permissionTime = value;
                    }
                }
                public int facePermission
                {
                    get
                    {
                        return this._facePermission;
                    }
                    set
                    {
                        this._facePermission = value;
                    }
                }
                public int idCardPermission
                {
                    get
                    {
                        return this._idCardPermission;
                    }
                    set
                    {
                        this._idCardPermission = value;
                    }
                }
                public int faceAndCardPermission
                {
                    get
                    {
                        return this._faceAndCardPermission;
                    }
                    set
                    {
                        this._faceAndCardPermission = value;
                    }
                }
                public int idCardFacePermission
                {
                    get
                    {
                        return this._idCardFacePermission;
                    }
                    set
                    {
                        this._idCardFacePermission = value;
                    }
                }
                public List<FaceOutputsItem> faceOutputs
                {
                    get
                    {
                        return this._faceOutputs;
                    }
                    set
                    {
                        this._faceOutputs = value;
                    }
                }
            }
            /// <summary>
            /// total is the platform's overall count, which ends the paging loop in GetDevEmps;
            /// content is the current page.
            /// </summary>
            public class Data
            {
                private int _total;
                private List<ContentItem> _content;
                private int _index;
                private int _length;
                private int _size;
                public int total
                {
                    get
                    {
                        return this._total;
                    }
                    set
                    {
                        this._total = value;
                    }
                }
                public List<ContentItem> content
                {
                    get
                    {
                        return this._content;
                    }
                    set
                    {
                        this._content = value;
                    }
                }
                public int index
                {
                    get
                    {
                        return this._index;
                    }
                    set
                    {
                        this._index = value;
                    }
                }
                public int length
                {
                    get
                    {
                        return this._length;
                    }
                    set
                    {
                        this._length = value;
                    }
                }
                public int size
                {
                    get
                    {
                        return this._size;
                    }
                    set
                    {
                        this._size = value;
                    }
                }
            }
            /// <summary>
            /// GetDevEmps treats result 1 with non-null data as a good page.
            /// </summary>
            public class Root
            {
                private int _result;
                private string _code;
                private string _msg;
                private Data _data;
                public int result
                {
                    get
                    {
                        return this._result;
                    }
                    set
                    {
                        this._result = value;
                    }
                }
                public string code
                {
                    get
                    {
                        return this._code;
                    }
                    set
                    {
                        this._code = value;
                    }
                }
                public string msg
                {
                    get
                    {
                        return this._msg;
                    }
                    set
                    {
                        this._msg = value;
                    }
                }
                public Data data
                {
                    get
                    {
                        return this._data;
                    }
                    set
                    {
                        this._data = value;
                    }
                }
            }
        }
        /// <summary>
        /// Shapes of the person query reply from PushEmpQuery, including the face list whose guids
        /// the update passes delete.
        /// </summary>
        public class EmpQueryObj
        {
            /// <summary>
            /// guid is the face id used in the face DELETE URL. A non-blank faceUrl on the first
            /// face sets hasPhoto in GetAddempsItem.
            /// </summary>
            public class FacesItem
            {
                private string _guid;
                private string _appId;
                private int _type;
                private string _faceUrl;
                private string _personGuid;
                private string _createTime;
                public string guid
                {
                    get
                    {
                        return this._guid;
                    }
                    set
                    {
                        this._guid = value;
                    }
                }
                public string appId
                {
                    get
                    {
                        return this._appId;
                    }
                    set
                    {
                        this._appId = value;
                    }
                }
                public int type
                {
                    get
                    {
                        return this._type;
                    }
                    set
                    {
                        this._type = value;
                    }
                }
                public string faceUrl
                {
                    get
                    {
                        return this._faceUrl;
                    }
                    set
                    {
                        this._faceUrl = value;
                    }
                }
                public string personGuid
                {
                    get
                    {
                        return this._personGuid;
                    }
                    set
                    {
                        this._personGuid = value;
                    }
                }
                public string createTime
                {
                    get
                    {
                        return this._createTime;
                    }
                    set
                    {
                        this._createTime = value;
                    }
                }
            }
            /// <summary>
            /// guid is the person guid, and PushEmpPhotoDeleteAll sends it with each face delete.
            /// faces may be null or empty when the person has no photo.
            /// </summary>
            public class Data
            {
                private string _guid;
                private string _appId;
                private string _name;
                private string _cardNo;
                private string _idCardNo;
                private string _phone;
                private string _tag;
                private string _createTime;
                private List<FacesItem> _faces;
                public string guid
                {
                    get
                    {
                        return this._guid;
                    }
                    set
                    {
                        this._guid = value;
                    }
                }
                public string appId
                {
                    get
                    {
                        return this._appId;
                    }
                    set
                    {
                        this._appId = value;
                    }
                }
                public string name
                {
                    get
                    {
                        return this._name;
                    }
                    set
                    {
                        this._name = value;
                    }
                }
                public string cardNo
                {
                    get
                    {
                        return this._cardNo;
                    }
                    set
                    {
                        this._cardNo = value;
                    }
                }
                public string idCardNo
                {
                    get
                    {
                        return this._idCardNo;
                    }
                    set
                    {
                        this._idCardNo = value;
                    }
                }
                public string phone
                {
                    get
                    {
                        return this._phone;
                    }
                    set
                    {
                        this._phone = value;
                    }
                }
                public string tag
                {
                    get
                    {
                        return this._tag;
                    }
                    set
                    {
                        this._tag = value;
                    }
                }
                public string createTime
                {
                    get
                    {
                        return this._createTime;
                    }
                    set
                    {
                        this._createTime = value;
                    }
                }
                public List<FacesItem> faces
                {
                    get
                    {
                        return this._faces;
                    }
                    set
                    {
                        this._faces = value;
                    }
                }
            }
            /// <summary>
            /// Callers use the face list only when code is WO_SUS1000 and data is present.
            /// </summary>
            public class Root
            {
                private int _result;
                private string _code;
                private string _msg;
                private Data _data;
                public int result
                {
                    get
                    {
                        return this._result;
                    }
                    set
                    {
                        this._result = value;
                    }
                }
                public string code
                {
                    get
                    {
                        return this._code;
                    }
                    set
                    {
                        this._code = value;
                    }
                }
                public string msg
                {
                    get
                    {
                        return this._msg;
                    }
                    set
                    {
                        this._msg = value;
                    }
                }
                public Data data
                {
                    get
                    {
                        return this._data;
                    }
                    set
                    {
                        this._data = value;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Registers the callback address urlBack for the given webhook type with a PUT, and only
        /// logs the outcome.
        /// </summary>
        public void PushUrl(int type, string urlBack)
        {
            try
            {
                string url = "";
                string body = "";
                string responseText = "";
                // An empty token throws into the outer catch, whose log entry carries no database
                // description.
                if (this.token == "") throw new Exception("令牌获取失败");
                try
                {
                    url = string.Format(Util.WOUrl + "/v1/{0}/webhook/{1}", this.yf_AppId, type);
                    // urlBack is placed into the JSON text as it is.
                    body = string.Format("{{\"url\":\"{0}\"}}", urlBack);
                    responseText = this.PostData(url, "PUT", body, this.token);
                    WOBLL.ReturnObjInfo<WOBLL.EmpData> ret = JsonConvert.DeserializeObject<WOBLL.ReturnObjInfo<WOBLL.EmpData>>(responseText);
                    if (ret.result == 1)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), "设置回调成功" + urlBack, this.dbNameDesc);
                    }
                    else
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设置回调{1}失败，信息如下:{0}", ret.msg, urlBack), this.dbNameDesc);
                    }
                }
                catch (Exception ex)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设置回调{1}异常，信息如下:{0}", ex.Message, urlBack), this.dbNameDesc);
                }
                finally
                {
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.WO.ToString(), string.Format("设置回调异常，信息如下:{0}", ex.Message));
            }
            finally
            {
            }
        }
    }
}
