/*
 * Runs the server side of a WebSocket link to face-recognition devices, where each frame carries a
 * numeric id, an "&" and an HTTP-style message. OnMessage classifies each frame as a random-number
 * handshake, a login, a ping or a reply to an earlier command. Device state lives in the shared
 * MegViiLock dictionaries, keyed by serial number or by "serial-commandId". On a throttled ping,
 * Heartbeat picks at most one pending request for the device and SetComID records its command
 * type. When the device later answers under the same id, DealComID routes the answer, writes the
 * outcome and may send a follow-up request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WebSocketSharp.Server;
using WebSocketSharp;
using System.Text;
using Model;
using LTP.Common;
using Model.MegVii;
using DAL;
using System.Dynamic;
using Newtonsoft.Json;
using DBUtility;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using Model.MegVii.persons_result;

namespace BLL.MegVii
{
    /// <summary>
    /// WebSocket behavior for one device connection. It holds no instance state: everything carried
    /// between frames sits in MegViiLock statics or in the data cache.
    /// </summary>
    public class Echo : WebSocketBehavior

    {
        /// <summary>
        /// Parses the frame into a Mwebsocket, sets messageType and then answers in the switch. A
        /// device is expected to send the random handshake first, then log in, and only then ping;
        /// ping handling requires the session entry that login creates.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)

        {
            string messageType = "";
            string deviceBack = "";

            string deviceReq = "";
            string deviceBackWhole = "";
            string sn = ""; 
            // Pings reach this handler because the service is registered with EmitOnPing. The
            // parse loop below is skipped for them.
            if (e.IsPing)
            {
                messageType = "ping";
            }
            string message = e.Data;
            // The device identifies itself with the "sn" query parameter of the connection URL.
            // Slashes around it are trimmed, so "?sn=ABC/" gives "ABC".
            if (this.Context.QueryString["sn"] != null)
            {
                sn = this.Context.QueryString["sn"].Trim('/');
            }
            // Frames without a serial are dropped. So is the literal "test" that
            // WSService.ClientListening sends as a liveness probe.
            if (string.IsNullOrWhiteSpace(sn)||message=="test")
            {
                return;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace( message))  LogManage.WriteLogKS("旷视-收到设备", message);
            }
            Mwebsocket info = new Model.MegVii.Mwebsocket();
            // A blank payload ends processing here, even for a ping, so only pings that carry data
            // reach the ping case.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            else if (messageType != "ping")
            {
                // Lines are split on CRLF like an HTTP message. The first line is always treated
                // as "<id>&<request or status line>", and the remaining lines are matched by their
                // header-name prefix.
                string[] rets = message.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                string line = "";
                string ran = "";

                for (int i = 0; i < rets.Length; i++)
                {
                    line = rets[i];
                    // The first line defaults the type to "random". For "12345&POST /x HTTP/1.1",
                    // info.random becomes 12345 and PostMethod keeps the whole line. int.Parse
                    // throws if the text before "&" is not a number, or if there is no "&" at all;
                    // that happens before the try block.
                    if (i == 0)
                    {
                        messageType = "random"; //请求随机数
                        ran = line.Substring(0, line.IndexOf("&"));
                        info.random = int.Parse(ran);
                        info.PostMethod = line;
                    }
                    else if (line.IndexOf("Content-Type") == 0)
                    {
                        info.ContentType = line;
                    }
                    else if (line.IndexOf("Connection") == 0)
                    {
                        info.Connection = line;
                    }
                    else if (line.IndexOf("User-Agent") == 0)
                    {
                        info.UserAgent = line;
                    }
                    else if (line.IndexOf("Content-Length") == 0)
                    {
                        info.ContentLength = line;
                    }
                    else if (line.IndexOf("{") == 0 && line.IndexOf("}") > 0)
                    {
                        info.Body = line;
                        if (line.IndexOf("password") > 0)
                        {
                            messageType = "login"; //登陆
                        }
                        else if (line.IndexOf("errors") > 0)
                        {
                            messageType = "result"; //设备返回执行结果
                        }
                        else if (info.random > 0)
                        {
                            string key = string.Format("{0}-{1}", sn, info.random);
                            if (MegViiLock.dicSnComidType.ContainsKey(key))
                            {
                                messageType = "result"; //设备返回执行结果
                            }
                        }
                    }
                    else
                    {
                        // The same registration check runs for lines that match no header prefix.
                        // That catches replies such as "12345&HTTP/1.1 201 Created" that carry no
                        // JSON body.
                        if (info.random > 0)
                        {
                            string key = string.Format("{0}-{1}", sn, info.random);
                            if (MegViiLock.dicSnComidType.ContainsKey(key))
                            {
                                messageType = "result"; //设备返回执行结果
                            }
                        }
                    }
                }
            }
            // Frames that arrive while the socket is closing or closed are parsed but never
            // answered.
            if (this.State != WebSocketState.Open)
            {
                return;
            }

            string sessionid = "";
            try
            {
                switch (messageType)
                {
                    // Echoes the id back as {"random":id} inside a 200 response. The id is then
                    // stored under the body's serial_no, so the later login can reuse it.
                    case "random":
                        deviceBack = string.Format("{{\"random\":{0}}}", info.random);
                        GetRetStr(deviceBack, info, ref deviceBackWhole);
                        // Throws if the body is missing or not valid JSON. The catch below then
                        // only logs, and nothing is sent.
                        Model.MegVii.Login login = JsonConvert.DeserializeObject<Model.MegVii.Login>(info.Body);

                        GetRandom(login.serial_no, info.random);
                        this.Send(deviceBackWhole);
                        break;
                    case "login":
                        // Reuses the id saved by the random step for this serial, so the login
                        // reply carries the same numeric prefix. It becomes 0 if no handshake was
                        // seen.
                        info.random = GetRandom(sn, 0);

                        Model.MegVii.Login login2 = JsonConvert.DeserializeObject<Model.MegVii.Login>(info.Body);

                        // The session id is derived only from the serial number, so repeated
                        // logins of one device get the same value.
                        sessionid = DBUtility.Util.GetMD5LowerCode(login2.serial_no);
                        deviceBack = string.Format("{{\"status\":{0},\"session_id\":\"{1}\"}}", 200, sessionid);
                        GetRetStr(deviceBack, info, ref deviceBackWhole);
                        this.Send(deviceBackWhole);
                        // Registers the device as logged in. The ping case checks this dictionary
                        // before it will look for work.
                        if (MegViiLock.dicSeion_Sn.ContainsKey(login2.serial_no))
                        {
                            MegViiLock.dicSeion_Sn[login2.serial_no] = sessionid;
                        }
                        else
                        {
                            MegViiLock.dicSeion_Sn.Add(login2.serial_no, sessionid);
                        }

                        break;
                    case "ping":

                        bool isHeart = false;
                        deviceReq = "";
                        // Serials that have not logged in skip command lookup and just receive a
                        // pong frame.
                        if (!string.IsNullOrWhiteSpace(sn) && MegViiLock.dicSeion_Sn.ContainsKey(sn))
                        {
                            // The first ping from a serial only records its time. Later pings call
                            // Heartbeat only when more than 10 seconds have passed since the last
                            // recorded one, and then they reset the clock.
                            if (!MegViiLock.dicSn_PingPong.ContainsKey(sn))
                            {
                                isHeart = false;
                                MegViiLock.dicSn_PingPong.Add(sn, DateTime.Now);
                            }
                            else
                            {
                                DateTime dt = MegViiLock.dicSn_PingPong[sn];
                                double totlsecond = new System.TimeSpan(System.DateTime.Now.Ticks - dt.Ticks).TotalSeconds;
                                if (totlsecond > 10)
                                {
                                    isHeart = true;
                                    MegViiLock.dicSn_PingPong[sn] = DateTime.Now;
                                }
                            }
                            // Heartbeat applies its own 15-second throttle per device on top of
                            // this one. deviceReq stays blank when it is throttled or finds
                            // nothing to do.
                            if (isHeart) Heartbeat(message, info, sn, ref deviceReq);
                            if (string.IsNullOrWhiteSpace(deviceReq))
                            {
                                // With no request to send, the reply is a binary frame holding the
                                // four bytes of the integer parsed from hex "A".
                                int pong = Convert.ToInt32("A", 16);
                                byte[] frame = BitConverter.GetBytes(pong);
                                this.Send(frame);
                                if (Util.WriteDebugLog) LogManage.WriteLogKS("旷视-ping", "设备-" + sn + "ping，返回客户端pong :" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            else
                            {
                                // A pending request goes out as UTF-8 bytes in a binary frame, in
                                // place of the pong.
                                byte[] frame = Encoding.UTF8.GetBytes(deviceReq);
                                this.Send(frame);
                                if (Util.WriteDebugLog) LogManage.WriteLogKS("旷视-ping", "设备-" + sn + " webApi请求 :" + deviceReq);
                            }
                        }
                        else
                        {
                            int pong = Convert.ToInt32("A", 16);
                            byte[] frame = BitConverter.GetBytes(pong);
                            this.Send(frame);
                            LogManage.WriteLogKS("旷视-ping", "设备-" + sn + "不存在，设备ping，返回客户端pong :" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }

                        break;
                    // Both "result" frames and "random"-less leftovers land here. DealComID may
                    // set deviceReq to a follow-up request, such as an update or the next page,
                    // that is sent with the same id.
                    default:
                        //处理指令执行结果  processed
                        deviceReq = "";
                        DealComID(sn, info, ref deviceReq);
                        if (deviceReq != "")
                        {
                            byte[] frame = Encoding.UTF8.GetBytes(deviceReq);
                            this.Send(frame);
                            if (Util.WriteDebugLog) LogManage.WriteLogKS("旷视-ping", "设备-" + sn + " webApi请求 :" + deviceReq);
                        }
                        break;

                }

            }
            catch (System.Exception ex)
            {
                // Errors from any case are logged together with the raw frame, and the connection
                // stays open.
                LogManage.WriteLogKS("旷视-ping", "设备-" + sn + " 请求异常 :" + ex.Message + ex.StackTrace + "  JSON:" + message);
            }
            finally
            {

            }
        }

        /// <summary>
        /// 处理设备返回指令
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="info"></param>
        /// <param name="strBack"></param>
        public void DealComID(string sn, Model.MegVii.Mwebsocket info, ref string strBack)
        {
            try
            {
                // Replies are processed only for devices that have had a command registered
                // through SetComID, and only when the frame carried a positive id.
                if (MegViiLock.dicSnComid.ContainsKey(sn) && info.random > 0)
                {
                    // Passing an empty serial makes GetCommid_sn a pure lookup. If Heartbeat
                    // cached a different serial for this command id, the reply is booked against
                    // that serial.
                    string snNew = GetCommid_sn(info.random.ToString(), "");
                    if (snNew != "" && snNew != sn)
                    {
                        sn = snNew;
                    }

                    // The cached device record feeds both the GetRequest used for status updates
                    // and, for some commands, SaveMachineEmp.
                    Model.LTPCache mac = DAL.cache.GetCache(sn);
                    DAL.MegVii.GetRequest com = new DAL.MegVii.GetRequest(mac, false);

                    // Matches the "serial-id" key written by SetComID. The stored enum name
                    // decides which branch handles the reply.
                    string key = string.Format("{0}-{1}", sn, info.random);
                    if (MegViiLock.dicSnComidType.ContainsKey(key))
                    {

                        if (MegViiLock.dicSnComidType[key] == EnuCommandNum._105.ToString())
                        {
                            //添加人员，响应PUT
                            if (info.PostMethod.IndexOf("Created") >= 0)
                            {
                                // Status 1 marks the command as executed. Removing the key stops
                                // later frames with this id from being treated as results.
                                com.Updata(1, info.random, "执行成功");
                                MegViiLock.dicSnComidType.Remove(key);
                            }
                            else
                            {
                                try
                                {
                                    // Only the first entry of the errors list is used. The catch
                                    // below turns a malformed body into a failure and clears the
                                    // key.
                                    Root root = JsonConvert.DeserializeObject<Root>(info.Body);
                                    if (root.errors != null && root.errors.Count >= 1)
                                    {
                                        ErrorsItem item = root.errors[0];
                                        // For these three device error codes, the add is retried
                                        // as an update of the existing person. Any other code
                                        // fails with the device's own detail text.
                                        if (item.error_code == 34 || item.error_code == 33 || item.error_code == 35)
                                        {
                                            //人员存在修改
                                            string bodyJson = com.SetGetUserJosn(sn, info.random, "");
                                            // SetGetUserJosn returns "groupId*|*json". For
                                            // "g1*|*{...}", indexNe is 2, gid is "g1" and the body
                                            // starts at index 5.
                                            if (!string.IsNullOrWhiteSpace(bodyJson))
                                            {
                                                int indexNe = bodyJson.IndexOf("*|*");
                                                string gid = bodyJson.Substring(0, indexNe);
                                                bodyJson = bodyJson.Substring(indexNe + 3);
                                                // The PUT reuses the same id and leaves the key in
                                                // place, so the device's answer to it comes back
                                                // through this same branch.
                                                strBack = GetRetStr(info.random.ToString() + string.Format("&PUT /api/persons/item/{0} HTTP/1.1\r\n", gid), bodyJson);
                                                // Status 100 records the switch from add to update
                                                // while the command is still open.
                                                com.Updata(100, info.random, "人员存在做修改");
                                                LogManage.WriteLogKS("旷视-人员存在做修改", "人员存在做修改:" + info.random.ToString() + string.Format("&PUT /api/persons/item/{0} HTTP/1.1\r\n", gid) + "  bodyJson:" + bodyJson);
                                            }
                                            else
                                            {
                                                com.Updata(-100, info.random, "执行失败");
                                                MegViiLock.dicSnComidType.Remove(key);
                                            }
                                        }
                                        else
                                        {
                                            //设置失败
                                            com.Updata(-100, info.random, item.detail);
                                            MegViiLock.dicSnComidType.Remove(key);
                                        }
                                    }
                                    else
                                    {
                                        // A reply without errors counts as success only if the
                                        // body mentions "group_list". In either case the command
                                        // is closed.
                                        if (!string.IsNullOrWhiteSpace(info.Body) && info.Body.IndexOf("group_list") >= 0)
                                        {
                                            com.Updata(1, info.random, "执行成功");
                                        }
                                        else
                                        {
                                            com.Updata(-100, info.random, "执行失败");
                                        }

                                        MegViiLock.dicSnComidType.Remove(key);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    com.Updata(-100, info.random, "执行失败");
                                    MegViiLock.dicSnComidType.Remove(key);
                                    LogManage.WriteLogKS("旷视-上传指定用户", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
                                }
                            }
                        }
                        else if (MegViiLock.dicSnComidType[key] == EnuCommandNum._119.ToString())
                        {
                            // For _119, "Created" in the first line means success. Otherwise the
                            // first error detail is recorded, and the key is always removed after
                            // either path.
                            if (info.PostMethod.IndexOf("Created") >= 0)
                            {
                                com.Updata(1, info.random, "执行成功");
                            }
                            else
                            {
                                try
                                {
                                    Root root = JsonConvert.DeserializeObject<Root>(info.Body);
                                    if (root.errors.Count >= 1)
                                    {
                                        ErrorsItem item = root.errors[0];
                                        com.Updata(-100, info.random, item.detail);
                                    }
                                    else
                                    {
                                        com.Updata(-100, info.random, "执行失败");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    com.Updata(-100, info.random, "执行失败");
                                    LogManage.WriteLogKS("旷视-获取设备信息", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
                                }
                            }
                            MegViiLock.dicSnComidType.Remove(key);
                        }
                        else if (MegViiLock.dicSnComidType[key] == EnuCommandNum._106.ToString())
                        {
                            // For _106, a status line containing either "Created" or "204" counts
                            // as success.
                            if (info.PostMethod.IndexOf("Created") >= 0 || info.PostMethod.IndexOf("204") >= 0)
                            {
                                com.Updata(1, info.random, "执行成功");
                            }
                            else
                            {
                                try
                                {
                                    Root root = JsonConvert.DeserializeObject<Root>(info.Body);
                                    if (root.errors.Count >= 1)
                                    {
                                        ErrorsItem item = root.errors[0];
                                        com.Updata(-100, info.random, item.detail);
                                    }
                                    else
                                    {
                                        com.Updata(-100, info.random, "执行失败");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    com.Updata(-100, info.random, "执行失败");
                                    LogManage.WriteLogKS("旷视-删除指定用户", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
                                }
                            }
                            MegViiLock.dicSnComidType.Remove(key);
                        }
                        else if (MegViiLock.dicSnComidType[key] == EnuCommandNum._133.ToString())
                        {
                            // For _133, only "200 OK" is success, and its body is read as a list
                            // of person ids that replace the device's stored user list.
                            if (info.PostMethod.IndexOf("200 OK") >= 0)
                            {
                                com.Updata(1, info.random, "执行成功");
                                Model.MegVii.persons_listRoot listRoot = JsonConvert.DeserializeObject<Model.MegVii.persons_listRoot>(info.Body);
                                SaveMachineEmp(listRoot.person_id_list, mac, info.random);
                            }
                            else
                            {
                                try
                                {
                                    Model.MegVii.persons_result.Root root = JsonConvert.DeserializeObject<Model.MegVii.persons_result.Root>(info.Body);
                                    if (root.errors.Count >= 1)
                                    {
                                        ErrorsItem item = root.errors[0];
                                        com.Updata(-100, info.random, item.detail);
                                    }
                                    else
                                    {
                                        com.Updata(-100, info.random, "执行失败");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    com.Updata(-100, info.random, "执行失败");
                                    LogManage.WriteLogKS("旷视-下载设备用户", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
                                }
                            }
                            MegViiLock.dicSnComidType.Remove(key);
                        }
                        else if (MegViiLock.dicSnComidType[key] == EnuCommandNum._102.ToString())
                        {
                            // For _102, a "200 OK" page of pass records is saved. If SaveMachineJL
                            // reports more data, the same query is sent again with the next
                            // offset.
                            if (info.PostMethod.IndexOf("200 OK") >= 0)
                            {
                                Model.MegVii.SubscribePush_Down.Root listJL = JsonConvert.DeserializeObject<Model.MegVii.SubscribePush_Down.Root>(info.Body);
                                Model.MegVii.SubscribePush_Down.DownJLTask downTask = null;
                                //尝试下一页
                                Model.MegVii.SubscribePush_Down.DownJLTask dtFomat = com.GetJLFomrat(sn, info.random, downTask);
                                SaveMachineJL(listJL, mac, info.random, ref downTask);
                                // A follow-up is built only when both a next offset and a template
                                // exist. Otherwise the download is marked done and the key
                                // removed.
                                if (downTask != null && dtFomat != null)
                                {
                                    // With offset 0, 20 records and total 50, downTask.offset is
                                    // 20 and "@offset@" becomes "20". The key stays, so the next
                                    // page's reply returns here.
                                    string json = dtFomat.JsonFormat.Replace("@offset@", downTask.offset.ToString());

                                    strBack = GetRetStr(info.random.ToString() + string.Format("&POST /api/passes/query HTTP/1.1\r\n"), json);
                                }
                                else
                                {
                                    com.Updata(1, info.random, "执行成功");
                                    MegViiLock.dicSnComidType.Remove(key);
                                }
                            }
                            else
                            {
                                try
                                {
                                    Root root = JsonConvert.DeserializeObject<Root>(info.Body);
                                    if (root.errors.Count >= 1)
                                    {
                                        ErrorsItem item = root.errors[0];
                                        com.Updata(-100, info.random, item.detail);
                                    }
                                    else
                                    {
                                        com.Updata(-100, info.random, "执行失败");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    com.Updata(-100, info.random, "执行失败");
                                    LogManage.WriteLogKS("旷视-下载记录", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
                                }
                                // On a non-200 reply the command is closed after the failure is
                                // recorded. The success path closes it only when no further page
                                // is requested.
                                MegViiLock.dicSnComidType.Remove(key);
                            }
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                LogManage.WriteLogKS("旷视-处理指令执行结果异常", "序列号错误结果JSON异常:" + ex.Message + ex.StackTrace);
            }
            finally
            {

            }
        }

        /// <summary>
        /// 保存人员 user_id
        /// </summary>
        /// <param name="list"></param>
        /// <param name="mac"></param>
        /// <param name="commid"></param>
        public static void SaveMachineEmp(List<person_id> list, Model.LTPCache mac, int commid)
        {
            // Replaces the stored user list for one device. A null list changes nothing, an empty
            // list clears the rows and sets usercount to 0, and otherwise the old rows are deleted
            // before the first insert.
            string sql = "";
            if (list != null)
            {
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        try
                        {
                            // The delete and the count update run once, before the first id is
                            // inserted, and usercount is set to the full list length.
                            if (i == 0)
                            {
                                ///标识是否重新注册
                                ///是否清除原来数据
                                if (Util.SiteAndAttendance == "1")
                                {
                                    sql = string.Format("DELETE {2}MachineEmp WHERE machine_sn='{0}' AND DeptID={1}  ", mac.machine_sn, mac.DeptID, mac.DBNameStr);
                                    DbHelperSQL.ExecuteSql(sql);
                                    sql = string.Format("UPDATE Machines SET usercount='{0}' WHERE machine_sn='{1}' and Area='{2}'", list.Count, mac.machine_sn, mac.DeptID);
                                    DbHelperSQL.ExecuteSql(sql);

                                }
                                else
                                {
                                    sql = string.Format("DELETE {1}MachineEmp WHERE machine_sn='{0}'  ", mac.machine_sn, mac.DBNameStr);
                                    DbHelperSQL.ExecuteSql(sql);
                                    sql = string.Format("UPDATE {0}Machines SET usercount='{1}' WHERE machine_sn='{2}'", mac.DBNameStr, list.Count, mac.machine_sn);
                                    DbHelperSQL.ExecuteSql(sql);
                                }
                            }

                            // Each id is inserted in its own try block, so a failed row is logged
                            // and the loop goes on with the next one.
                            if (Util.SiteAndAttendance == "1")
                            {
                                // Single quotes in the id are doubled before formatting. Name, IC
                                // and IdCard are placeholders, hasface is -1, and comid records
                                // which command produced the row.
                                sql = string.Format("INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface,comid) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8})",
                                          mac.machine_sn, Convert.ToString(list[i]).Replace("'", "''"), "",
                                          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知", "未知", mac.DeptID, -1, commid);
                                DbHelperSQL.ExecuteSql(sql);
                            }
                            else
                            {
                                sql = string.Format(" INSERT INTO {6}MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface,comid,face_template) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{7}',{8},'{9}')",
                                        mac.machine_sn, Convert.ToString(list[i]).Replace("'", "''"), "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知", "未知", mac.DBNameStr, -1, commid, "");

                                DbHelperSQL.ExecuteSql(sql);
                            }
                        }
                        catch (System.Exception ex)
                        {

                            LogManage.WriteLogKS("DevRequest SaveMachineEmp 设备人员信息处理异常1 ", ex.Message + ex.StackTrace);

                        }

                        finally
                        {
                        }
                    }
                }
                else
                {
                    // Empty-list path: the same delete and usercount reset as the first iteration
                    // above, with a count of 0.
                    try
                    {
                        if (Util.SiteAndAttendance == "1")
                        {
                            sql = string.Format("DELETE {2}MachineEmp WHERE machine_sn='{0}' AND DeptID={1}  ", mac.machine_sn, mac.DeptID, mac.DBNameStr);
                            DbHelperSQL.ExecuteSql(sql);
                            sql = string.Format("UPDATE Machines SET usercount='{0}' WHERE machine_sn='{1}' and Area='{2}'", 0, mac.machine_sn, mac.DeptID);
                            DbHelperSQL.ExecuteSql(sql);

                        }
                        else
                        {
                            sql = string.Format("DELETE {1}MachineEmp WHERE machine_sn='{0}'  ", mac.machine_sn, mac.DBNameStr);
                            DbHelperSQL.ExecuteSql(sql);
                            sql = string.Format("UPDATE {0}Machines SET usercount='{1}' WHERE machine_sn='{2}'", mac.DBNameStr, 0, mac.machine_sn);
                            DbHelperSQL.ExecuteSql(sql);
                        }
                    }
                    catch (System.Exception ex)
                    {

                        LogManage.WriteLogKS("DevRequest SaveMachineEmp 设备人员信息处理异常2 ", ex.Message + ex.StackTrace);

                    }

                    finally
                    {
                    }
                }
            }
        }


        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="listJL"></param>
        /// <param name="mac"></param>
        /// <param name="commid"></param>
        /// <param name="downTask"></param>
        public static void SaveMachineJL(Model.MegVii.SubscribePush_Down.Root listJL, Model.LTPCache mac, int commid, ref Model.MegVii.SubscribePush_Down.DownJLTask downTask)
        {
            // Stores one page of pass records and reports through downTask whether another page
            // should be requested. downTask is left untouched when there is nothing more to fetch.
            string sql = "";
            // Paging and data must both be present. A page missing either is ignored and yields no
            // next page.
            if (listJL != null && listJL.data != null && listJL.paging != null && listJL.paging != null)
            {
                // A next offset is set whenever this page is non-empty and does not pass the
                // total. With offset 40, 10 records and total 50, the next offset is 50; that
                // request returns an empty page, which ends the loop.
                if ((listJL.paging.offset + listJL.data.Count) <= listJL.paging.total && listJL.data.Count > 0)
                {
                    downTask = new Model.MegVii.SubscribePush_Down.DownJLTask();
                    downTask.offset = listJL.paging.offset + listJL.data.Count;
                }
                if (listJL.data.Count > 0)
                {
                    string strback = "";
                    List<Model.MegVii.SubscribePush_Down.DataItem> list = listJL.data;

                    // Each record is parsed and handed to KqJLUpload.AddJL separately. A bad
                    // timestamp or a failed insert only skips that record.
                    for (int i = 0; i < list.Count; i++)
                    {
                        try
                        {
                            strback = "";
                            //  2017-05-04T20:35:24+08:00

                            DateTime tm = DateTime.Parse(list[i].timestamp);
                            // Only the person's name, code and parsed time come from the device
                            // record. The other arguments are fixed, apart from the two
                            // DBUtility.Util settings.
                            KqJLUpload.AddJL(mac, 0, "", list[i].person_name, list[i].person_code, "", tm, DBUtility.Util.SiteAndAttendance, DBUtility.Util.HRServerPhotoPath, "", ref strback);

                        }
                        catch (System.Exception ex)
                        {

                            LogManage.WriteLogKS("旷视 SaveMachineJL 设备人员信息处理异常1 ", ex.Message + ex.StackTrace);

                        }

                        finally
                        {

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds at most one request for a device on a heartbeat, through a fixed priority chain.
        /// Every step runs only while retJson is still blank, so the first getter that returns text
        /// wins. retJson stays blank when the device is throttled or unknown.
        /// </summary>
        public void Heartbeat(string json, Mwebsocket info, string sn, ref string retJson)
        {

            try
            {
                bool isHeart = false;
                // Devices with a registered command are polled at most once every 15 seconds,
                // measured from dealTime. SetComID also refreshes that time when it records a new
                // command.
                if (MegViiLock.dicSnComid.ContainsKey(sn))
                {
                    DateTime dt = MegViiLock.dicSnComid[sn].dealTime;
                    double totlsecond = new System.TimeSpan(System.DateTime.Now.Ticks - dt.Ticks).TotalSeconds;
                    if (totlsecond > 15)
                    {
                        isHeart = true;
                        MegViiLock.dicSnComid[sn].dealTime = System.DateTime.Now;
                    }
                }
                else
                {
                    // A device with no entry in dicSnComid is polled on every heartbeat that
                    // reaches this method.
                    isHeart = true;
                }
                if (!isHeart)
                {
                    return;
                }

                // An unknown device is only logged, and retJson stays blank, so the caller sends a
                // pong.
                Model.LTPCache mac = DAL.cache.GetCache(sn);
                if (mac != null)
                {
                    int comid = 0;
                    string chpStr = "";
                    MacTime.AddMacTime(mac);
                    KqJLDeal.AddDBTime(mac);

                    // The order below sets the priority: start and time checks first, then
                    // deletions, additions, user download, record download, door opening and
                    // device info, with GetDeleteAll tried once more at the end.
                    DAL.MegVii.GetRequest com = new DAL.MegVii.GetRequest(mac);
                    ///优先推送处置功能
                    retJson = com.GetStartdev(mac.machine_sn);
                    //检测设备时间
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetdevTime(mac.machine_sn);
                    }
                    //删除所有人员信息
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDeleteAll(mac.machine_sn);
                    }
                    //清空所有人员
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDeleteallemps(mac.machine_sn);
                    }
                    //删除指定人员信息
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        // comid is shared by every step. A step that yields a positive id has its
                        // command type registered, so DealComID can route the device's reply.
                        retJson = com.GetDeleteempsItem(mac.machine_sn, ref comid);
                        if (comid > 0)
                        {
                            SetComID(mac, comid, EnuCommandNum._106);
                        }
                    }
                    //添加人员
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        com.Log(string.Format("{0}-自获取添加人员指令", mac.machine_sn), LogType.INFO);
                        // For add-person commands the id is also cached against the serial for 3
                        // minutes. DealComID uses that mapping to book the reply against this
                        // device.
                        retJson = com.GetAddempsItem(mac.machine_sn, ref comid);
                        if (comid > 0)
                        {
                            com.Log(string.Format("{0}-获取人员信息{1}", mac.machine_sn, retJson), LogType.INFO);
                            LogManage.WriteLogKS("旷视-获取人员信息", string.Format("{0}-获取人员信息{1}", mac.machine_sn, retJson));
                            SetComID(mac, comid, EnuCommandNum._105);
                            GetCommid_sn(comid.ToString(), mac.machine_sn);
                        }
                        else
                        {
                            com.Log(string.Format("{0}未获取到添加人员指令", mac.machine_sn), LogType.INFO);
                        }
                    }
                    //下载人员
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDevsUser(mac.machine_sn, ref comid);
                        if (comid > 0)
                        {
                            SetComID(mac, comid, EnuCommandNum._133);
                        }
                    }

                    //优先获取并下载记录
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDownjl(mac.machine_sn, ref comid);
                        if (comid > 0)
                        {
                            SetComID(mac, comid, EnuCommandNum._102);
                        }
                    }
                    //远程开门
                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetOpenDoor(mac.machine_sn);
                    }


                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDevsInform(mac.machine_sn, ref comid);
                        if (comid > 0)
                        {
                            SetComID(mac, comid, EnuCommandNum._119);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(retJson))
                    {
                        retJson = com.GetDeleteAll(mac.machine_sn);
                    }
                }
                else
                {
                    LogManage.WriteLogKS("旷视-返回设备", string.Format("{0}-设备不存在", sn));
                }


            }
            catch (System.Exception ex)
            {
                LogManage.WriteLogKS("旷视-心跳获取指令异常", string.Format("{0}-异常：{1}", sn, ex.Message + ex.StackTrace));

            }

            finally
            {

            }

        }
        /// <summary>
        /// 记录指令类型
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="comid"></param>
        private void SetComID(Model.LTPCache mac, int comid, EnuCommandNum enu)
        {
            // The first command for a serial creates its SnComid entry. Later ones only refresh
            // dealTime, which pushes back Heartbeat's next poll.
            if (!MegViiLock.dicSnComid.ContainsKey(mac.machine_sn))
            {
                MegViiLock.dicSnComid.Add(mac.machine_sn, new Model.MegVii.SnComid(mac.machine_sn, comid));
            }
            else
            {
                MegViiLock.dicSnComid[mac.machine_sn].dealTime = System.DateTime.Now;
            }
            string key = string.Format("{0}-{1}", mac.machine_sn, comid);
            // Each "serial-id" key keeps the type it was first registered with. A repeated id does
            // not overwrite it.
            if (!MegViiLock.dicSnComidType.ContainsKey(key))
            {
                MegViiLock.dicSnComidType.Add(key, enu.ToString());
            }
        }

        /// <summary>
        /// 获取随机数
        /// </summary>
        /// <param name="serial_no"></param>
        /// <param name="random"></param>
        /// <returns></returns>
        public int GetRandom(string serial_no, int random)
        {
            // A positive random is stored for the serial, overwriting any earlier value, and
            // returned. Zero or a negative value acts as a lookup that returns the stored value,
            // or 0 if none exists.
            int ret = 0;
            try
            {
                if (random > 0)
                {
                    if (MegViiLock.dicRandom.ContainsKey(serial_no))
                        MegViiLock.dicRandom[serial_no] = random;
                    else
                        MegViiLock.dicRandom.Add(serial_no, random);

                    ret = random;
                }
                else
                {
                    if (MegViiLock.dicRandom.ContainsKey(serial_no))
                        ret = MegViiLock.dicRandom[serial_no];
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return ret;
        }

        /// <summary>
        /// 获取返回头以及返回体 头部不含url
        /// </summary> 
        /// <param name="retJson"></param>
        /// <returns></returns>
        private string GetRetStr(string retJson, Mwebsocket info, ref string retStr)
        {
            // Builds the reply to a device request: the id, then a 200 status line, Date,
            // Content-Length and Content-Type headers, a blank line and the JSON. The result is
            // both returned and written to retStr.
            retStr = "";

            // Content-Length is the character count of retJson. For {"random":12345} that is 16,
            // which matches the byte count because the text is ASCII.
            retStr = info.random.ToString() + "&HTTP/1.1 200 OK\r\nDate:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nContent-Length:" + retJson.Length + "\r\nContent-Type:application/json;charset=UTF-8\r\n\r\n" + retJson;

            return retStr;
        }
        /// <summary>
        /// 返回响应头加请求体
        /// </summary>
        /// <param name="retJson"></param>
        /// <returns></returns>
        private string GetRetStr(string retUrl, string retJson)
        {
            string retStr = "";
            // retUrl must already hold "<id>&<method> <path> HTTP/1.1\r\n". Content-Length is the
            // UTF-8 byte count, so a body with one Chinese character counts 3.
            if (retJson != "")
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(retJson);
                retStr = retUrl + "Host:localhost\r\nContent-Length:" + bodyBytes.Length + "\r\nContent-Type:application/json\r\n\r\n" + retJson;
            }
            else
            {
                // An empty body still gets headers, with Content-Length 0.
                retStr = retUrl + "Host:localhost\r\nContent-Length:" + retJson.Length + "\r\nContent-Type:application/json\r\n\r\n" + retJson;
            }
            return retStr;
        }

        /// <summary>
        /// 缓存
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public string GetCacheSession_id(string sn, string val)
        {
            // Session ids are cached per serial for 5 minutes with an absolute expiry. A hit
            // returns the stored value and ignores val.
            string key = string.Format("MegViiGetCacheSession_id_{0}", sn);

            object obj = LTP.Common.DataCache.GetCache(key);
            string tmp = "";
            if (obj != null)
            {
                tmp = (string)obj;

            }
            else
            {
                try
                {
                    // On a miss, a non-blank val is cached and returned. A blank val returns an
                    // empty string and caches nothing.
                    if (obj == null && !string.IsNullOrWhiteSpace(val))
                    {
                        tmp = val;
                        LTP.Common.DataCache.SetCache(key, val, System.DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                    }
                }
                catch
                {

                }
                finally
                {
                }
            }
            return tmp;
        }
        /// <summary>
        /// 缓存
        /// </summary>
        /// <param name="comid"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        public string GetCommid_sn(string comid, string sn)
        {
            // Maps a command id to a device serial for 3 minutes, with no sliding renewal.
            string key = string.Format("MegViiGetCommid_sn_{0}", comid);

            object obj = LTP.Common.DataCache.GetCache(key);
            string tmp = "";
            if (obj != null)
            {
                tmp = (string)obj;
            }
            else
            {
                try
                {
                    // An empty sn makes the call read-only, which is how DealComID uses it.
                    if (sn != "")
                    {
                        LTP.Common.DataCache.SetCache(key, sn, System.DateTime.Now.AddMinutes(3), TimeSpan.Zero);
                    }
                }
                catch
                {

                }
                finally
                {
                }
            }
            // On a miss, the value just cached is not returned, so the call that sets the mapping
            // gets an empty string. Only later lookups see the serial.
            return tmp;
        }
    }

}
