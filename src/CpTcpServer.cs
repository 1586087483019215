/*
 * Runs a TCP server for parking plate devices and keeps their whitelists in step with vehicle
 * records held in SQL Server. OpenServer starts ListenConnecting on its own thread. That loop
 * accepts sockets and gives each client a ReceiveData thread, which passes every received chunk to
 * dispose. dispose splits the chunk into JSON packets and branches on "service": checkKey and
 * heartbeat are answered with getCloudSite's result, and whitelist_sync and visitor_sync replies
 * update status columns or command rows. An accepted heartbeat also starts TheOnStartDeal on a new
 * thread, which uses a shared lock and pushes pending records to the device through one of the
 * StartSendChepai overloads. The [ThreadStatic] dbNameStr prefix means each thread must call
 * getCloudSite before it runs queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DAL;
using Model;

namespace BLL
{
    /// <summary>
    /// One instance serves one listening port. Its column-name fields are shared by every client
    /// thread and are rewritten on each old-mode sync run, so all clients of an instance see the
    /// same column names.
    /// </summary>
    public class CpTcpServer
    {
        #region 异步host模式
        /// <summary>
        /// 连接当前库的变量,临时解决方案（每个线程各一份，多个车场同时收发时互不覆盖）
        /// </summary>
        [ThreadStatic]
        static string dbNameStr;
        /// <summary>
        /// Created and bound in OpenServer. ListenConnecting blocks on Accept against it.
        /// </summary>
        private Socket ServerSocket = null;
        /// <summary>
        /// Keyed by the remote endpoint string "ip:port", the same text MySession.GetIpPort
        /// returns. The dictionary is also the lock object that guards both client dictionaries
        /// during add and remove.
        /// </summary>
        public Dictionary<string, MySession> dic_ClientSocket = new Dictionary<string, MySession>();
        /// <summary>
        /// Uses the same endpoint keys as dic_ClientSocket. Entries are added and removed together
        /// with it under the same lock.
        /// </summary>
        private Dictionary<string, Thread> dic_ClientThread = new Dictionary<string, Thread>();
        /// <summary>
        /// The accept loop keeps running while this is true. OpenServer sets it back to true before
        /// it starts a new loop.
        /// </summary>
        private bool Flag_Listen = true;
        /// <summary>
        /// Shared by every client. The heartbeat branch in dispose runs only while this is false,
        /// and the shown code only ever sets it to false.
        /// </summary>
        static bool callback = false;
        /// <summary>
        /// Counts packets that reach the final else branch of dispose. Each step is traced there.
        /// </summary>
        static int temps = 0;
        /// <summary>
        /// Heartbeats that arrive before this time are ignored. It is static, so one client's
        /// accepted heartbeat also holds off every other client for the next 4 seconds. It starts
        /// at type-initialisation time, so the first heartbeat is always accepted.
        /// </summary>
        static DateTime heartbeatTime = DateTime.Now;
        /// <summary>
        /// 是否为车场车辆系统 
        /// </summary>
        public static bool isCheChangs = System.Configuration.ConfigurationManager.AppSettings["isCheChangs"] != null && bool.Parse(System.Configuration.ConfigurationManager.AppSettings["isCheChangs"]);
        /// <summary>
        /// Holds the endpoint of the most recently accepted client. It is passed to SendData, but
        /// SendData writes to the session it is given, not to this address.
        /// </summary>
        string stripaddress = "";

        /// <summary>
        /// Table name passed to CreateUPCol and CreateUPChepaiCol when status columns are created.
        /// The sync queries write EmpInfo directly rather than reading this field.
        /// </summary>
        string tableName = "EmpInfo";
        //添加异常数据到更新时间里面会死循环
        string col_updatetime = "";
        //2：已更新 ， 0：未更新 ， -1：异常
        string col_status = "";
        //返回的操作记录ID
        string col_id = "";
        //一套系统对应一个设备ID，用于车辆追离场记录
        string callSoft = "chepai_1";
        /// <summary>
        /// Filled only by CreateUPChepaiCol in isCheChangs mode, with a name such as
        /// UP_Error_&lt;park&gt;chepai_1.
        /// </summary>
        string col_error = "";
        
        /// <summary>
        /// The three fields below mirror col_updatetime, col_status and col_id for the second
        /// device column, callSoft2.
        /// </summary>
        string col_updatetime2 = "";
        string col_status2 = "";
        string col_id2 = "";
        /// <summary>
        /// Names the EmpInfo column that holds each person's plate for the second device. Queries
        /// filter on it, for example "where chepai_2 = '&lt;plate&gt;'", and StartSendChepai reads
        /// the plate from it.
        /// </summary>
        string callSoft2 = "chepai_2";
        string col_error2 = "";

        /// <summary>
        /// 开启TCP服务
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool OpenServer(int port)
        {
            // Any failure while creating or listening on the socket ends up in the outer catch and
            // returns false. A Bind failure is handled separately just below.
            try
            {
                // Reset here so a restarted server's accept loop actually runs.
                Flag_Listen = true;
                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Any binds every local IPv4 interface on the given port.
                IPEndPoint ip = new IPEndPoint(IPAddress.Any, port); //本机预使用的IP和端口号；IPAddress.Any 为允许使用任何ip进行连接，如果ip不可用，那么指定IP

                try
                {
                    // Bind is the step that fails when another listener already owns the port.
                    // PortInUse can be called first to check for that.
                    ServerSocket.Bind(ip);//把本地端口与Socket绑定
                }
                catch (Exception ex)
                {
                    // A Bind failure returns false without starting the accept thread, so callers
                    // see the same result as for any other start-up error.
                    LogManage.WriteLog("JS车牌", "启动服务-OpenServer异常：" + ex.Message + ex.StackTrace);
                    return false;
                }
                // The backlog lets up to 100 connections wait for Accept before new ones are
                // refused.
                ServerSocket.Listen(100);//开始监听,监听中，等待进入的链接；正在等待的连接数量上线为100

                // The accept loop runs on a background thread, so OpenServer returns true as soon
                // as listening begins and the thread does not keep the process alive.
                Thread thread = new Thread(new ThreadStart(ListenConnecting)); //监听客户端的请求
                thread.IsBackground = true;
                thread.Start();
                return true;
            }
            catch (Exception e)
            {
                LogManage.WriteLog("JS车牌", "启动服务-OpenServer异常 1：" + e.Message + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 判断端口是否占用
        /// </summary>
        /// <param name="port"></param>
        public bool PortInUse(int port)
        {
            // Stays false unless a matching listener is found. Established connections on the port
            // are not counted, only listeners.
            bool inUse = false;

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                // Only the port is compared, so the first listener with that port ends the search.
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }

            return inUse;
        }

        //监听客户端请求
        private void ListenConnecting()
        {
            // Each pass accepts one connection, sets up its session and thread, and then pauses
            // 200 ms before the next Accept.
            while (Flag_Listen)
            {
                try
                {
                    // Accept blocks until a client connects. If the listening socket fails, it
                    // throws into the catch below and the loop tries again.
                    Socket TcpSocket = ServerSocket.Accept();//为新建连接创建新的Socket
                    string point = TcpSocket.RemoteEndPoint.ToString();
                    MySession ms = new MySession();
                    ms.TcpSocket = TcpSocket;
                    Thread thread = new Thread(new ParameterizedThreadStart(ReceiveData));
                    thread.IsBackground = true;
                    // Holding the lock keeps a ReceiveData cleanup for the same key from running
                    // between the Start call and the two Add calls.
                    lock (dic_ClientSocket)
                    {
                        // The thread is started before the entries are added. If a key already
                        // exists, Add throws, the catch below logs it, and the receiving thread
                        // keeps running.
                        thread.Start(ms);
                        dic_ClientThread.Add(point, thread);
                        dic_ClientSocket.Add(point, ms);
                    }

                    // Overwritten by every new connection, so it always names the latest client,
                    // not the one whose data is being handled.
                    this.stripaddress = point;

                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues, so one failed Accept does not stop
                    // the server.
                    LogManage.WriteLog("JS车牌", "监听客户端请求-ListenConnecting：" + ex.Message + ex.StackTrace);
                }
                //接收客户端连接请求监听时间
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs on one thread per client until a receive fails or the peer closes. It then removes
        /// the client's entries and exits.
        /// </summary>
        private void ReceiveData(object sessionObj)
        {
            MySession mySession = sessionObj as MySession;
            // Kept in a local so cleanup can still close the socket after the session reference is
            // cleared.
            Socket sokClient = mySession.TcpSocket;
            bool Flag_Read = true;
            while (Flag_Read)
            {
                try
                {
                    // A new 2 MB buffer is allocated for every receive. TCP keeps no message
                    // boundaries, so one chunk may hold part of a JSON object or several whole
                    // ones.
                    byte[] data = new byte[1024 * 1024 * 2]; //用于存放收到的数据；2M空间
                    int length = -1;
                    try
                    {
                        length = sokClient.Receive(data);//将接收到的数据存入到输入  arr中
                        // Receive returns 0 when the peer closes normally. Turning that into a
                        // SocketException sends it through the same cleanup path as a reset.
                        if (length == 0) throw new SocketException((int)SocketError.ConnectionReset); //客户端已断开
                    }
                    catch (Exception ex)
                    {
                        // Clearing the flag ends the loop even though the return below already
                        // exits.
                        Flag_Read = false;

                        LogManage.WriteLog("JS车牌", "接收数据-ReceiveData1：" + ex.Message + ex.StackTrace);

                        // RemoteEndPoint is read before Close, because the key is needed for
                        // removal and a closed socket cannot supply it.
                        string point = sokClient.RemoteEndPoint.ToString();
                        lock (dic_ClientSocket)
                        {
                            // The session, socket and thread entries are removed together under
                            // the dictionary lock that ListenConnecting uses when it adds them.
                            dic_ClientSocket.Remove(point);
                            sokClient.Close();
                            dic_ClientThread.Remove(point);
                        }
                        mySession = null;
                        sokClient = null;

                        LogManage.WriteLog("JS车牌", "接收数据-ReceiveData2：" + ex.Message + ex.StackTrace);
                        return;
                    }

                    // Copies exactly the received bytes, so the UTF-8 decode in dispose sees no
                    // trailing zero bytes from the 2 MB buffer.
                    byte[] buf = new byte[length];
                    Array.Copy(data, buf, length);

                    // The queue holds only the current chunk and is emptied after dispose, so
                    // nothing carries into the next Receive. dispose parses the raw chunk, not the
                    // queue.
                    lock (mySession.m_Buffer)
                    {
                        mySession.AddQueue(buf);
                        dispose(buf, mySession);
                        mySession.ClearQueue();
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the receive call itself. The loop then carries on
                    // with the next chunk.
                    LogManage.WriteLog("JS车牌", "接收数据-ReceiveData：" + ex.Message + ex.StackTrace);
                }
                finally
                {
                }

                // A 100 ms pause between receives on every client thread.
                Thread.Sleep(100);
            }
        }


        #region 测试SendData
        /// <summary>
        /// The endpoint argument is not used. The bytes go to the given session's socket, and any
        /// exception from Socket.Send reaches the caller.
        /// </summary>
        public bool SendData(string _endPoint, byte[] _buf, MySession session)
        {
            // MySession.Send skips a null buffer. Otherwise it is a blocking send of the whole
            // array.
            session.Send(_buf);//发送数据
            return true;
        }
        #endregion

        /*****************************************数据处理************************/

        #region 数据处理
        private void dispose(byte[] bufData, MySession mySession)
        {
            string sql = "";
            string data = "";
            string tempRetStr = "";

            // The whole chunk is decoded as UTF-8 before any packet splitting.
            string callback_str = System.Text.Encoding.UTF8.GetString(bufData);
            // "test" is the probe sent by StartClientListening. It is only logged here, and it
            // then fails JSON parsing further down, which the per-packet catch logs.
            if (callback_str == "test")
            {
                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "tcp服务运行正常");
            }
            else
            {
                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "客户端数据：" + callback_str);
            }

            //有个客户端突然出现合并包的情况{ "result_code": 0, "message": "成功", "service":"open_park"}{ "result_code": 0, "message": "成功", "service":"gateset"}
            //导致json解析出问题
            if (callback_str.IndexOf("}{") != -1)
            {
                // Splits concatenated objects. For example, {"a":1}{"b":2} becomes {"a":1}|{"b":2}
                // and then two packets. Objects separated by whitespace, as in "} {", are not
                // split.
                callback_str = callback_str.Replace("}{", "}|{");
            }
            // The split is on every '|', so the character also breaks a packet when it appears
            // inside a JSON string value.
            string[] strPackList = callback_str.Split('|');
            foreach (string strPack in strPackList)
            {
                try
                {
                    // An empty piece, such as one after a trailing '|', returns from the whole
                    // method, so any later pieces in the chunk are skipped.
                    if (strPack == "")
                    {
                        return;
                    }
                    // Parse throws on text that is not JSON. The catch at the end of the loop logs
                    // it and moves on to the next piece. A packet without a "service" field throws
                    // when its value is read and is handled the same way.
                    Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(strPack);
                    //认证报文
                    if (jo["service"].ToString().Replace("\"", "") == "checkKey")
                    {
                        // An authentication request. getCloudSite looks up the park, sets this
                        // thread's database prefix and builds the JSON reply sent back.
                        Model.parking.checkKey chepaiDevice_checkKey = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.parking.checkKey>(jo.ToString());
                        // The reply's result_code is 0 only when the park code matches a ParkType
                        // category.
                        getCloudSite(chepaiDevice_checkKey.parkid, ref dbNameStr, ref tempRetStr);
                        byte[] checkKeyStr = System.Text.Encoding.UTF8.GetBytes(tempRetStr);
                        SendData(stripaddress, checkKeyStr, mySession);
                    }
                    //添加车辆到指定通道返回
                    else if (jo["service"].ToString().Replace("\"", "") == "whitelist_sync")
                    {
                        // Every whitelist_sync reply clears callback, so heartbeats are handled
                        // again.
                        callback = false;
                        Model.parking.whitelist_sync chepaiDevice_whitelist_sync = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.parking.whitelist_sync>(jo.ToString());

                        //dbNameStr的很关键，添加卡或者删除卡都先判断下parkid是否为新模式的辅助码，如果是则要切换数据库
                        //dbNameStr会影响发送心跳包
                        //dic_ClientSocket 的ip端口
                        string upTypeParkid = (string)LTP.Common.DataCache.GetCache(mySession.GetIpPort());
                        // The parkid comes from the cache entry keyed by this client's ip:port,
                        // which a heartbeat or a send run stores. If no such entry exists, the
                        // null parkid makes getCloudSite throw, and the per-packet catch logs it.
                        getCloudSite(upTypeParkid, ref dbNameStr, ref tempRetStr);

                        // In mode 2 the uuid in a reply is the tb_iocar_cmd row ID (comid) that
                        // the new-mode StartSendChepai sent, so the command row is updated by that
                        // ID.
                        if (DBUtility.Util.ChepaiUpType == 2) //新接口标准继续处理
                        {
                            if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "客户端whitelist_sync回复：" + callback_str);
                            //不管添加删除，都要先查询下指令卡表，通过记录ID删除
                            DAL.PkModel.GetCmd get = new DAL.PkModel.GetCmd(dbNameStr);

                            // Replies without a uuid change nothing in mode 2.
                            if (!string.IsNullOrWhiteSpace(chepaiDevice_whitelist_sync.uuid))
                            {
                                var id = chepaiDevice_whitelist_sync.uuid;

                                // A duplicate-plate failure with result_code 2 counts as success,
                                // because the plate is already registered on the device.
                                if (chepaiDevice_whitelist_sync.result_code == 0 || (chepaiDevice_whitelist_sync.result_code == 2 && chepaiDevice_whitelist_sync.message == "注册固定车失败,车牌号重复"))
                                {
                                    get.Updata(1, id, "成功");
                                }
                                else
                                {
                                    // Any other result marks the command -100 and stores the
                                    // device's message.
                                    get.Updata(-100, id, chepaiDevice_whitelist_sync.message);
                                }
                            }

                        }
                        else
                        {
                            //更新下推卡日记表状态,如果是删除时候出问题，card_number可能为空

                            string sql_checkout = string.Format(@"select e.EmpId, c.ParkTypeNames,{3} from {0}EmpInfo e
                                inner join {0}tb_iocar_emp c on c.EmpID = e.EmpId where {2} = '{1}'", dbNameStr, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft, col_id);

                            // Finds the EmpInfo rows whose device-1 plate column equals the
                            // reply's car_number. The status update below runs only when at least
                            // one row matches.
                            DataTable cm_checkout = DBUtility.DbHelperSQL.Query(sql_checkout).Tables[0];
                            if (cm_checkout.Rows.Count > 0)
                            {
                                //删除成功或者添加/修改卡成功...成功才进度重新写房间状态 
                                if (chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "删除固定车成功" || chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "注册固定车成功" || chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "修改固定车成功")
                                {
                                    //更新记录追踪表、员工表状态 
                                    sql = @"update {0}EmpInfo set {6} = '{1}',UP_Status_chepai_1 = 1 ,{2}=1, {3} = getdate() where  {5} = '{4}'";

                                    // On a delete, register or modify success, the card_id is
                                    // stored in the id column, the status is set to 1 and the sync
                                    // time is stamped. Status 1 stops a resend until the record's
                                    // UpdateTime moves past that stamp.
                                    sql = string.Format(sql, dbNameStr, SqlText(chepaiDevice_whitelist_sync.card_id), col_status, col_updatetime, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft, col_id);
                                }
                                else if (chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "注册固定车失败,车牌号重复" || chepaiDevice_whitelist_sync.result_code == 2 && chepaiDevice_whitelist_sync.message == "注册固定车失败,车牌号重复")
                                {
                                    // A duplicate-plate result sets the status to -1. On the next
                                    // run StartSendChepai maps -1 to "delandadd", which deletes
                                    // the plate and adds it again.
                                    sql = @"update {0}EmpInfo set {6} = '{1}',UP_Status_chepai_1 =-1,{2}=-1 where  {5} = '{4}'";
                                    sql = string.Format(sql, dbNameStr, SqlText(chepaiDevice_whitelist_sync.card_id), col_status, col_updatetime, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft, col_id);
                                }
                                else if (chepaiDevice_whitelist_sync.result_code == 1 && chepaiDevice_whitelist_sync.message == "删除固定车失败,card_id 不存在" || chepaiDevice_whitelist_sync.result_code == 1 && chepaiDevice_whitelist_sync.message == "修改固定车失败,card_id 不存在")
                                {
                                    // A "card_id does not exist" result on delete or modify sets
                                    // the status to 0, which the next run turns into an "add".
                                    // Format slot {2} is not used by this template.
                                    sql = @"update {0}EmpInfo set UP_Status_chepai_1 =  0 ,{1}=0 where  {4} = '{3}'";
                                    sql = string.Format(sql, dbNameStr, col_status, col_updatetime, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft);
                                }
                                else
                                {
                                    // Any other reply sets -2. StartSendChepai sends nothing for
                                    // -2 unless the person has become invalid, in which case it
                                    // sends a delete.
                                    sql = @"update {0}EmpInfo set UP_Status_chepai_1 = -2 ,{1}=-2 where {4} = '{3}'";
                                    sql = string.Format(sql, dbNameStr, col_status, col_updatetime, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft);
                                }
                                // In default mode, the first set clause above might read
                                // "UP_Status_chepai_1 = 1 ,UP_Status_chepai_1=1,". Removing the
                                // first match leaves one assignment. In isCheChangs mode the
                                // status column has a park-specific name, so no removal is done.
                                if (!isCheChangs) sql = new System.Text.RegularExpressions.Regex(@"UP_Status_chepai_\d\s*=\s*-?\d+\s*,").Replace(sql, "", 1); //默认模式下{col_status}就是该列，SQL Server不允许重复赋值
                                DBUtility.DbHelperSQL.ExecuteSql(sql);

                            }

                            #region 2套车牌同步
                            // The reply does not say which device column it belongs to, so the
                            // same lookup repeats for the device-2 plate column. Only a matching
                            // column is updated.
                            string sql_checkout2 = string.Format(@"select e.EmpId, c.ParkTypeNames,{3} from {0}EmpInfo e
                                inner join {0}tb_iocar_emp c on c.EmpID = e.EmpId where {2} = '{1}'", dbNameStr, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft2, col_id2);

                            // As with device 1, no update runs unless a row's device-2 plate
                            // equals the reply's car_number.
                            DataTable cm_checkout2 = DBUtility.DbHelperSQL.Query(sql_checkout2).Tables[0];
                            if (cm_checkout2.Rows.Count > 0)
                            {
                                //删除成功或者添加/修改卡成功...成功才进度重新写房间状态 
                                if (chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "删除固定车成功" || chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "注册固定车成功" || chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "修改固定车成功")
                                {
                                    //更新记录追踪表、员工表状态 
                                    sql = @"update {0}EmpInfo set {6} = '{1}',UP_Status_chepai_2 = 1,{2}=1, {3} = getdate() where  {5} = '{4}'";

                                    sql = string.Format(sql, dbNameStr, SqlText(chepaiDevice_whitelist_sync.card_id), col_status2, col_updatetime2, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft2, col_id2);
                                }
                                else if (chepaiDevice_whitelist_sync.result_code == 0 && chepaiDevice_whitelist_sync.message == "注册固定车失败,车牌号重复" || chepaiDevice_whitelist_sync.result_code == 2 && chepaiDevice_whitelist_sync.message == "注册固定车失败,车牌号重复")
                                {
                                    sql = @"update {0}EmpInfo set {6} = '{1}',UP_Status_chepai_2 = -1,{2}=-1 where  {5} = '{4}'";
                                    sql = string.Format(sql, dbNameStr, SqlText(chepaiDevice_whitelist_sync.card_id), col_status2, col_updatetime2, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft2, col_id2);
                                }
                                else if (chepaiDevice_whitelist_sync.result_code == 1 && chepaiDevice_whitelist_sync.message == "删除固定车失败,card_id 不存在" || chepaiDevice_whitelist_sync.result_code == 1 && chepaiDevice_whitelist_sync.message == "修改固定车失败,card_id 不存在")
                                {
                                    sql = @"update {0}EmpInfo set UP_Status_chepai_2 = 0,{1}=0 where  {4} = '{3}'";
                                    sql = string.Format(sql, dbNameStr, col_status2, col_updatetime2, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft2);
                                }
                                else
                                {
                                    sql = @"update {0}EmpInfo set UP_Status_chepai_2 =-2, {1}=-2 where {4} = '{3}'";
                                    sql = string.Format(sql, dbNameStr, col_status2, col_updatetime2, SqlText(chepaiDevice_whitelist_sync.car_number), callSoft2);
                                }
                                // The same duplicate-assignment removal as for device 1, matching
                                // UP_Status_chepai_2 in default mode.
                                if (!isCheChangs) sql = new System.Text.RegularExpressions.Regex(@"UP_Status_chepai_\d\s*=\s*-?\d+\s*,").Replace(sql, "", 1); //默认模式下{col_status}就是该列，SQL Server不允许重复赋值
                                DBUtility.DbHelperSQL.ExecuteSql(sql);
                            }

                            #endregion

                        }
                    }
                    //添加访客
                    else if (jo["service"].ToString().Replace("\"", "") == "visitor_sync")
                    {
                        // Visitor replies are always handled by uuid, whatever the ChepaiUpType
                        // setting.
                        if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "客户端visitor_sync回复：" + callback_str);
                        callback = false;
                        Model.parking.visitor_sync chepaiDevice_visitor_sync = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.parking.visitor_sync>(jo.ToString());

                        //dbNameStr的很关键，添加卡或者删除卡都先判断下parkid是否为新模式的辅助码，如果是则要切换数据库
                        //dbNameStr会影响发送心跳包
                        //dic_ClientSocket 的ip端口
                        string upTypeParkid = chepaiDevice_visitor_sync.parkid;
                        // The parkid is taken from the reply itself, not from the ip:port cache,
                        // so this works before any heartbeat has been cached.
                        getCloudSite(upTypeParkid, ref dbNameStr, ref tempRetStr);

                        //不管添加删除，都要先查询下指令卡表，通过记录ID删除
                        DAL.PkModel.GetCmd get = new DAL.PkModel.GetCmd(dbNameStr);

                        if (!string.IsNullOrWhiteSpace(chepaiDevice_visitor_sync.uuid))
                        {
                            var id = chepaiDevice_visitor_sync.uuid;
                            // The success rule is the same as for whitelist_sync: result_code 0,
                            // or 2 with the duplicate-plate message.
                            if (chepaiDevice_visitor_sync.result_code == 0 || (chepaiDevice_visitor_sync.result_code == 2 && chepaiDevice_visitor_sync.message == "注册固定车失败,车牌号重复"))
                            {
                                get.Updata(1, id, "成功");
                            }
                            else
                            {
                                get.Updata(-100, id, chepaiDevice_visitor_sync.message);
                            }
                        }
                    }
                    else if (jo["service"].ToString().Replace("\"", "") == "heartbeat" && !callback)
                    {
                        // Throttle check. A heartbeat that arrives inside the 4-second window
                        // matches this branch but does nothing, so it does not increment temps.
                        if (heartbeatTime < DateTime.Now)
                        {
                            // Only the parkid from the heartbeat is used here and in
                            // TheOnStartDeal.
                            Model.parking.heartbeat chepaiDevice_heartbeat = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.parking.heartbeat>(jo.ToString());
                            // Maps this client's ip:port to its parkid for 3 hours with no sliding
                            // expiry. whitelist_sync replies later read it back to pick the
                            // database.
                            LTP.Common.DataCache.SetCache(mySession.GetIpPort(), chepaiDevice_heartbeat.parkid, DateTime.Now.AddHours(3), TimeSpan.Zero);

                            //dbNameStr的很关键，添加卡或者删除卡都先判断下parkid是否为新模式的辅助码，如果是则要切换数据库
                            //dbNameStr会影响发送心跳包
                            //dic_ClientSocket 的ip端口
                            getCloudSite(chepaiDevice_heartbeat.parkid, ref dbNameStr, ref tempRetStr);
                            // The heartbeat is answered with the same checkKey-style JSON that
                            // getCloudSite produces.
                            byte[] heartBeat_r = System.Text.Encoding.UTF8.GetBytes(tempRetStr);
                            // The reply goes to this session, whatever stripaddress holds.
                            SendData(stripaddress, heartBeat_r, mySession);//发送心跳包回复

                            // The next heartbeat from any client is accepted only 4 seconds or
                            // more after this one.
                            heartbeatTime = DateTime.Now.AddSeconds(4);
                            // Each accepted heartbeat starts a sync thread, which is not marked as
                            // background. TheOnStartDeal skips the work if a run is already in
                            // progress.
                            Thread thread_a = new Thread(new ParameterizedThreadStart(TheOnStartDeal));
                            var request = new TClientRequest(mySession, chepaiDevice_heartbeat);
                            thread_a.Start(request);
                        }
                    }
                    else
                    {
                        // This branch is reached by unknown services and by heartbeats that arrive
                        // while callback is set. Starting from temps 0, three such packets raise
                        // it to 3, and the fourth resets it to 0 and clears callback.
                        if (temps > 2)
                        {
                            temps = 0;
                            callback = false;
                        }
                        else
                        {
                            temps++;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors are caught per packet, so a bad packet does not stop the remaining
                    // pieces of the same chunk.
                    LogManage.WriteLog("JS车牌", "数据处理-dispose：" + ex.Message + ex.StackTrace);
                }
                finally
                {
                }
            }
        }
        /// <summary>
        /// Packs the session and heartbeat into the single object that ParameterizedThreadStart
        /// passes to TheOnStartDeal.
        /// </summary>
        private class TClientRequest
        {
            public TClientRequest(MySession _session, Model.parking.heartbeat _heartbeat)
            {
                session = _session;
                heartbeat = _heartbeat;
            }
            public MySession session { get; set; }
            public Model.parking.heartbeat heartbeat { get; set; }
        }
        /// <summary>
        /// Runs one whitelist sync for the heartbeat's park. The static Processing flag and lock
        /// keep runs from overlapping across all clients and instances.
        /// </summary>
        private void TheOnStartDeal(Object requestObj)
        {
            // A run already in progress makes this call log and return instead of waiting. The
            // flag is read outside the lock, so a thread that passes the check just as another run
            // starts waits at Monitor.Enter instead.
            if (!CpTcpServerLock.Processing)
            {
                bool lockTaken = false;
                try
                {
                    // With the ref lockTaken overload, the finally block releases the monitor only
                    // if it was actually acquired.
                    System.Threading.Monitor.Enter(CpTcpServerLock.objLock, ref lockTaken);
                    // Set while holding the lock and cleared before the lock is released, so later
                    // callers skip the run instead of queueing.
                    CpTcpServerLock.Processing = true;

                    try
                    {
                        string retstr = "";
                        string sql = "";
                        var request = (TClientRequest)requestObj;
                        Model.parking.heartbeat chepaiDevice_heartbeat = request.heartbeat;
                        //dbNameStr的很关键，添加卡或者删除卡都先判断下parkid是否为新模式的辅助码，如果是则要切换数据库
                        //dbNameStr会影响发送心跳包
                        //dic_ClientSocket 的ip端口
                        getCloudSite(chepaiDevice_heartbeat.parkid, ref dbNameStr, ref retstr);
                        // dbNameStr is thread-static, and this thread starts with it null, so the
                        // getCloudSite call above must run first to set this thread's database
                        // prefix.
                        Model.parking.retCode retCode = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.parking.retCode>(retstr);
                        // Nothing is synced unless the park is found (result_code 0). A bad tenant
                        // code also gives result_code 1.
                        if (retCode.result_code == 0)
                        {
                            //针对新通讯机制的模式
                            if (DBUtility.Util.ChepaiUpType == 2)
                            {
                                // New mode sends queued command rows instead of scanning EmpInfo.
                                StartSendChepai(chepaiDevice_heartbeat, dbNameStr, request.session);
                            }
                            else//老模式，要将车辆系统添加一个房间标识
                            {
                                // isCheChangs mode gives each park its own status columns, so
                                // several parks can track the same people separately.
                                if (isCheChangs)
                                {
                                    string sql_basic_setting = "";
                                    string sql_alter_row = "";
                                    string sql_create_col = "";

                                    // These calls make sure the shared UP_*_chepai_N columns
                                    // exist. The names they return go into throwaway locals, so
                                    // the instance fields are not set here.
                                    CreateUPCol(tableName, dbNameStr, ref sql_basic_setting, ref sql_alter_row, ref sql_create_col, callSoft);
                                    CreateUPCol(tableName, dbNameStr, ref sql_basic_setting, ref sql_alter_row, ref sql_create_col, callSoft2);

                                    // A '-' in the parkid would fail IsIdentifierText, so it is
                                    // replaced first. For example, parkid A-1 gives the columns
                                    // UP_Status_A_1chepai_1, UP_ID_A_1chepai_1 and so on.
                                    CreateUPChepaiCol(dbNameStr, tableName, chepaiDevice_heartbeat.parkid.Replace("-", "_"), ref col_updatetime, ref col_status, ref col_error, ref col_id, callSoft);
                                    CreateUPChepaiCol(dbNameStr, tableName, chepaiDevice_heartbeat.parkid.Replace("-", "_"), ref col_updatetime2, ref col_status2, ref col_error2, ref col_id2, callSoft2);
                                }
                                else
                                {
                                    // Default mode stores UP_Time_chepai_1, UP_Status_chepai_1 and
                                    // UP_Id_chepai_1 in the instance fields.
                                    CreateUPCol(tableName, dbNameStr, ref col_updatetime, ref col_status, ref col_id, callSoft);
                                    CreateUPCol(tableName, dbNameStr, ref col_updatetime2, ref col_status2, ref col_id2, callSoft2);
                                }
                                // Picks up to 10000 rows whose record changed after its last sync,
                                // or whose status is not 1. A row must also have gone unsynced for
                                // more than 3 minutes or have status 0. The plate must be
                                // non-empty, and the person must be an active non-visitor or an
                                // approved visitor whose M6..M8 range contains today. Oldest sync
                                // time comes first.
                                sql = @"select top 10000 e.EmpId,e.Name,e.FK,e.M19,e.{4},e.{3},e.ShoujiHaoma,c.ParkTypeIDS,c.EndDate,e.status,
                                    c.UpdateTime,e.{1}, e.{2} from {0}tb_iocar_emp c
                                    inner join {0}EmpInfo e on  e.EmpId = c.EmpID
                                    where (CONVERT(varchar(19),c.UpdateTime,120) > CONVERT(varchar(19),{2},120) or {1} != 1 ) 
                                    and (datediff(MINUTE,{2},GETDATE())>3 or {1} = 0)
                                    and {4} is not null and {4} !=''
                                    AND ((e.Status=1 AND e.FK=0) OR (e.FK=1 AND e.M15='同意'  AND e.M6<='{5}'  AND '{5}'<=e.M8)) 
                                    order by {2} asc
                                    ";
                                // Placeholders: {0} database prefix, {1} status column, {2} time
                                // column, {3} id column, {4} plate column, {5} today's date as
                                // yyyy-MM-dd text, compared as strings with M6 and M8.
                                sql = string.Format(sql, dbNameStr, col_status, col_updatetime, col_id, callSoft, DateTime.Today.ToString("yyyy-MM-dd"));

                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("添加人员到佳顺车辆系统SQL1", sql);
                                // For example, with status 1 and a sync at 10:00, a record changed
                                // at 10:05 is picked up once DATEDIFF counts more than 3 minutes,
                                // from 10:04 on. The conversion to style 120 makes comparisons
                                // ignore fractions of a second.
                                var dt = DBUtility.DbHelperSQL.Query(sql).Tables[0];
                                // Device 1 is synced with the device-1 column names.
                                StartSendChepai(chepaiDevice_heartbeat, dt, col_status, col_id, col_updatetime, callSoft, request.session);

                                // The device-2 query is the same except for the extra join
                                // condition e.Status = 1, which leaves out rows with status 0 for
                                // this device.
                                sql = @"select top 10000 e.EmpId,e.Name,e.FK,e.M19,e.{4},e.{3},e.ShoujiHaoma,c.ParkTypeIDS,c.EndDate,e.status,
                                    c.UpdateTime,e.{1}, e.{2} from {0}tb_iocar_emp c
                                    inner join {0}EmpInfo e on  e.EmpId = c.EmpID  and e.Status = 1
                                    where (CONVERT(varchar(19),c.UpdateTime,120) > CONVERT(varchar(19),{2},120) or {1} != 1 ) 
                                    and (datediff(MINUTE,{2},GETDATE())>3 or {1} = 0)
                                    and {4} is not null and {4} !='' 
                                    AND ((e.Status=1 AND e.FK=0) OR (e.FK=1 AND e.M15='同意'  AND e.M6<='{5}'  AND '{5}'<=e.M8)) 
                                    order by {2} asc
                                    ";
                                // The same placeholder layout, filled with the device-2 columns
                                // and plate column.
                                sql = string.Format(sql, dbNameStr, col_status2, col_updatetime2, col_id2, callSoft2, DateTime.Today.ToString("yyyy-MM-dd"));
                                dt = DBUtility.DbHelperSQL.Query(sql).Tables[0];

                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("添加人员到佳顺车辆系统SQL2", sql);
                                // Runs only after device 1's batch has finished, including its
                                // 2-second pause per row.
                                StartSendChepai(chepaiDevice_heartbeat, dt, col_status2, col_id2, col_updatetime2, callSoft2, request.session);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are swallowed here, so the flag reset below still runs.
                        LogManage.WriteLog("JS车牌", "添加人员到佳顺车辆系统：异常，" + ex.Message);
                    }
                    finally
                    {

                    }
                    // Cleared before the monitor is released, so the next heartbeat can start a
                    // new run.
                    CpTcpServerLock.Processing = false;
                }
                finally
                {
                    // Releases the lock only if Enter succeeded.
                    if (lockTaken) System.Threading.Monitor.Exit(CpTcpServerLock.objLock);
                }
            }
            else
            {
                // Reached when another run still holds Processing.
                LogManage.WriteLog("JS车牌", "添加人员到佳顺车辆系统任务正在运行请勿重复操作");
            }
        }


        /// <summary>
        /// 发送车辆到通道
        /// </summary>
        /// <param name="heartbeat">心跳包</param>
        /// <param name="iocarDt">车辆信息</param>
        /// <param name="col_status_temp">标记状态字段</param>
        /// <param name="col_id_temp">回复记录ID字段</param>
        /// <param name="col_updatetime_temp">通讯时间记录字段</param>
        /// <param name="callSoft_temp">设备ID</param>
        /// <param name="session">继续传递新连接标识</param>
        private void StartSendChepai(Model.parking.heartbeat heartbeat, DataTable iocarDt, string col_status_temp, string col_id_temp, string col_updatetime_temp, string callSoft_temp,MySession session)
        {
            // Old-mode send: for each selected row, decides delete, delandadd, add or update,
            // sends the JSON, stamps the sync time and pauses 2 seconds.
            StringBuilder str = new StringBuilder("");
            string sql = "";
            byte[] sendBytes = null;
            string operate_type = "";
            // An empty or null table sends nothing.
            if (iocarDt != null && iocarDt.Rows.Count > 0)
            {
                for (int i = 0; i < iocarDt.Rows.Count; i++)
                {
                    operate_type = "";
                    sendBytes = null;

                    // The plate is sent only to parks whose ID appears exactly in this
                    // comma-separated list. For example, "P1,P2" matches parkid P2 but not P.
                    var ParkTypeIDS = iocarDt.Rows[i]["ParkTypeIDS"].ToString().Split(',');
                    // This parse sits outside the per-row try, so a non-numeric status aborts the
                    // whole batch into TheOnStartDeal's catch.
                    int status= int.Parse( iocarDt.Rows[i]["status"].ToString());          
                    bool isFk = false;
                    DateTime EndDate=default(DateTime);
                    try
                    {
                        // bool.Parse accepts only True or False text, in any case. Anything else
                        // throws into the per-row catch, and that row is skipped.
                        isFk = bool.Parse(iocarDt.Rows[i]["FK"].ToString());
                        // A null EndDate becomes an empty string, which DateTime.Parse rejects, so
                        // the row is skipped.
                        EndDate = DateTime.Parse(iocarDt.Rows[i]["EndDate"].ToString());
                        
                        //不是启用的员工，也不是有效期内的访客，则删除
                        if (!((status==1 && !isFk) || (status == 0 && isFk!=false && DateTime.Now<EndDate) ))
                        {
                            // For example, a visitor with status 0 whose EndDate was yesterday
                            // gets a delete, wherever their parks are.
                            operate_type = "delete";
                        }
                        else
                        {
                            //有通道并且为白名单
                            if (Array.IndexOf(ParkTypeIDS, heartbeat.parkid) != -1)
                            {
                                //若记录状态为-1，则先删除卡
                                if (iocarDt.Rows[i][col_status_temp].ToString() == "-1")
                                {
                                    // New columns default to -1, and duplicate-plate replies also
                                    // set -1, so such rows are deleted and then added again.
                                    operate_type = "delandadd";
                                }
                                else if (iocarDt.Rows[i][col_status_temp].ToString() == "1")
                                {
                                    // Status 1 means the row was synced before and its record has
                                    // changed since. It is resent as an add message.
                                    operate_type = "update";
                                }
                                else if (iocarDt.Rows[i][col_status_temp].ToString() == "0")
                                {
                                    // Status 0 comes from a "card_id does not exist" reply. The
                                    // plate is added again. Any other status, such as -2, sends
                                    // nothing.
                                    operate_type = "add";
                                }
                            }
                            else
                            //不在通道上做删除处理，因为可以用同一个车辆类型，只是指定到哪一个车道
                            {
                                // A park removed from the person's list sends a delete only if the
                                // plate was synced before (status 1).
                                if (iocarDt.Rows[i][col_status_temp].ToString() == "1")
                                {
                                    operate_type = "delete";
                                }
                            }
                        }

                        // The delete carries the card_id stored from the device's earlier reply
                        // and the plate from the device column.
                        if (operate_type == "delete")
                        {
                            str = new StringBuilder("");
                            str.Append("{")
                                //指令类型 ，表示人员增加或删除查询操作 
                                .Append("\"service\": \"whitelist_sync\",")
                                .Append("\"parkid\":\"" + heartbeat.parkid + "\",")
                                .Append("\"card_id\":\"" + iocarDt.Rows[i][col_id_temp].ToString() + "\",")
                                //操作类型： 添加为 1 ，修改为 2 ，删除为 3  查询为4
                                .Append("\"operate_type\": 3,")
                                //车牌号
                                .Append("\"car_number\":\"" + iocarDt.Rows[i][callSoft_temp].ToString() + "\"")
                                .Append("}");

                        }
                        else if (operate_type == "delandadd")
                        {
                            // Same delete message as above. It is sent at once, before the add
                            // message is built.
                            str = new StringBuilder("");
                            str.Append("{")
                                //指令类型 ，表示人员增加或删除查询操作 
                                .Append("\"service\": \"whitelist_sync\",")
                                .Append("\"parkid\":\"" + heartbeat.parkid + "\",")
                                .Append("\"card_id\":\"" + iocarDt.Rows[i][col_id_temp].ToString() + "\",")
                                //操作类型： 添加为 1 ，修改为 2 ，删除为 3  查询为4
                                .Append("\"operate_type\": 3,")
                                //车牌号
                                .Append("\"car_number\":\"" + iocarDt.Rows[i][callSoft_temp].ToString() + "\"")
                                .Append("}");

                            // The delete and the add go out back to back with no pause between
                            // them.
                            sendBytes = System.Text.Encoding.UTF8.GetBytes(str.ToString());
                            SendData(stripaddress, sendBytes,session);//发送
                            
                            
                            // This add message falls through to the shared send and timestamp step
                            // after the if chain.
                            str = new StringBuilder("");
                            str.Append("{\"service\":\"whitelist_sync\",")
                            .Append("\"parkid\":\"" + heartbeat.parkid + "\",")
                            .Append("\"card_id\":\"" + iocarDt.Rows[i][col_id_temp].ToString() + "\",")
                            .Append("\"car_number\":\"" + iocarDt.Rows[i][callSoft_temp].ToString() + "\",")
                            .Append("\"car_type\":0,")
                            .Append("\"card_type\":1,")
                            .Append("\"startdate\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"validdate\":\"" + DateTime.Parse(iocarDt.Rows[i]["EndDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"cardmoney\":0,")
                            .Append("\"period\":\"月\",")
                            .Append("\"carusername\":\"" + iocarDt.Rows[i]["Name"].ToString() + "\",")
                            .Append("\"carusertel\":\"" + iocarDt.Rows[i]["ShoujiHaoma"].ToString() + "\",")
                            .Append("\"drive_no\":\"" + "" + "\",")
                            .Append("\"address\":\"" + "" + "\",")
                            .Append("\"carlocate\":\"" + "" + "\",")
                            .Append("\"hasmoreplate\":\"" + "" + "\",")
                            .Append("\"zmcarlocatecount\":\"" + "" + "\",")
                            .Append("\"zmcarinfo\":\"" + "" + "\",")
                            .Append("\"create_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"modify_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"operator\":\"" + "" + "\",")
                            .Append("\"limitdaytype\":\"" + "" + "\",")
                            .Append("\"remark\":\"" + "" + "\",")
                            .Append("\"operate_type\":\"1\"}");

                        }
                        // 进场指令  添加，修改设置为添加操作
                        else if (operate_type == "add" || operate_type == "update")
                        {
                            // Start date is now, valid date is the record's EndDate, and the
                            // operator and other text fields are empty.
                            str = new StringBuilder("");
                            str.Append("{\"service\":\"whitelist_sync\",")
                            .Append("\"parkid\":\"" + heartbeat.parkid + "\",")
                            .Append("\"card_id\":\"" + iocarDt.Rows[i][col_id_temp].ToString() + "\",")
                            .Append("\"car_number\":\"" + iocarDt.Rows[i][callSoft_temp].ToString() + "\",")
                            .Append("\"car_type\":0,")
                            .Append("\"card_type\":1,")
                            .Append("\"startdate\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"validdate\":\"" + DateTime.Parse(iocarDt.Rows[i]["EndDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"cardmoney\":0,")
                            .Append("\"period\":\"月\",")
                            .Append("\"carusername\":\"" + iocarDt.Rows[i]["Name"].ToString() + "\",")
                            .Append("\"carusertel\":\"" + iocarDt.Rows[i]["ShoujiHaoma"].ToString() + "\",")
                            .Append("\"drive_no\":\"" + "" + "\",")
                            .Append("\"address\":\"" + "" + "\",")
                            .Append("\"carlocate\":\"" + "" + "\",")
                            .Append("\"hasmoreplate\":\"" + "" + "\",")
                            .Append("\"zmcarlocatecount\":\"" + "" + "\",")
                            .Append("\"zmcarinfo\":\"" + "" + "\",")
                            .Append("\"create_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"modify_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",")
                            .Append("\"operator\":\"" + "" + "\",")
                            .Append("\"limitdaytype\":\"" + "" + "\",")
                            .Append("\"remark\":\"" + "" + "\",");

                            if (operate_type == "add")
                            {
                                str.Append("\"operate_type\":\"1\"}");
                            }
                            else
                            {
                                str.Append("\"operate_type\":\"1\"}");
                            }
                        }
                        else
                        {
                            //什么都不用执行
                            continue;
                        }

                        // Every branch that does not continue ends here with one send of the
                        // message in str.
                        sendBytes = System.Text.Encoding.UTF8.GetBytes(str.ToString());
                        SendData(stripaddress, sendBytes,session);//发送

                        // Stamping the time column starts the 3-minute hold in the selection
                        // query, so the row is not resent on the next heartbeat.
                        sql = string.Format(@"update {0}EmpInfo set {1} = getdate() where  {2} = '{3}'", dbNameStr, col_updatetime_temp, callSoft_temp, SqlText(iocarDt.Rows[i][callSoft_temp]));
                        DBUtility.DbHelperSQL.ExecuteSql(sql);

                        // Stores the ip:port-to-parkid entry if it has expired, so the device's
                        // replies can still resolve the database.
                        var hID = LTP.Common.DataCache.GetCache(session.GetIpPort());
                        if (hID != null)
                        {
                            var queueID = (string)hID;
                        }
                        else
                        {
                            // The same 3-hour absolute expiry used in the heartbeat branch.
                            LTP.Common.DataCache.SetCache(session.GetIpPort(), heartbeat.parkid, DateTime.Now.AddHours(3), TimeSpan.Zero);
                        }
                        // At 2 seconds per row, a full batch of 10000 rows takes about 20000
                        // seconds (over 5.5 hours), and Processing blocks other runs for that
                        // time.
                        Thread.Sleep(2000); //发送完成休息2秒去了
                    }
                    catch (Exception ex)
                    {
                        // Per-row errors are logged and the loop moves on to the next row.
                        LogManage.WriteLog11(Model.AccessLog.AllLogType.停车车辆对接异常.ToString(), string.Format("佳顺车牌对接异常：{0}", ex.Message +ex.StackTrace));
                    }
                    finally
                    {

                    }

                }
            }
        }


        /// <summary>
        /// 新模式，重载StartSendChepai，添加人员车牌
        /// </summary>
        /// <param name="heartbeat"></param>
        /// <param name="dbNameStr"></param>
        private void StartSendChepai(Model.parking.heartbeat heartbeat, string dbNameStr,MySession session)
        {
            // Here the dbNameStr parameter hides the thread-static field of the same name, so
            // every query in this method uses the value passed in.
            byte[] sendBytes = null;
            string operate_type = "";
            bool isFk = false;
            DateTime EndDate = new DateTime();

            // Command rows are marked through this object, which is bound to the same database
            // prefix as the queries.
            DAL.PkModel.GetCmd get = new DAL.PkModel.GetCmd(dbNameStr);
            // Selects pending 101/103/104/105 commands for this park code, ordered by ID. The
            // EmpInfo join is a left join, so employee fields are null when no person matches.
            string sql_xm = string.Format(@"SELECT  mp.EmpID, mp.ID AS comid,mp.EmpName AS name,1 AS produceType,mp.HasAdd,
                    mp.CommandNum,mp.park_id,mp.park_code,'' AS cam_id,isnull(F.M3,'') AS token,CONVERT(VARCHAR(16), mp.Start_date,120) AS Start_date,CONVERT(VARCHAR(16), mp.End_date,120) AS End_date,
                    ef.Status,mp.Chepai ,EF.Shenfenzheng, ef.RuzhiRq,ef.LiZhiRq,
                    ef.FK,isnull(ef.ShoujiHaoma,'')  AS ShoujiHaoma,ef.chepaitype
                    FROM {0}tb_iocar_cmd mp 
                    INNER JOIN  {0}AllCategory F ON F.CategoryID=mp.park_id AND F.GroupName='ParkType'
                    left JOIN  {0}EmpInfo ef  ON mp.EmpID=ef.EmpId 
                    WHERE F.deleted=0  and mp.park_code='{1}'  and mp.OperSing=0 and  mp.CommandNum in('101','104','103','105')
                    order by  mp.ID", dbNameStr, SqlText(heartbeat.parkid));
            // The table is read once, so commands added during the run wait for the next
            // heartbeat.
            var iocarDt = DBUtility.DbHelperSQL.Query(sql_xm).Tables[0];

            string json = "";
          

            string comid = "";
           
           
            string commandNum = "";

            string liZhiRq = "";
            string ruzhiRq = "";

            string cmdStartDate = "";
            string cmdEndDate = "";

            Model.parking.uploadwhitelist uploadwhitelist = null;
            Model.parking.visitor visitor = null;

            DataRow row = null;
            bool heatBeat = false;
            // Commands are handled one at a time, and each sent one is followed by a 2-second
            // pause.
            if (iocarDt.Rows.Count > 0)
            {
                for (int i = 0; i < iocarDt.Rows.Count; i++)
                {
                    row = iocarDt.Rows[i];
                    operate_type = "";
                    sendBytes = null;
                    try
                    {
                        // comid is the command row ID. It is sent as uuid, and dispose uses it to
                        // mark this command when the reply arrives.
                        comid = row["comid"].ToString();

                        // A null FK, from a command with no matching person, fails bool.Parse. The
                        // row is logged and skipped without being marked.
                        isFk = bool.Parse(row["FK"].ToString());
                        ruzhiRq = row["RuzhiRq"].ToString().Trim();
                        liZhiRq = row["LiZhiRq"].ToString().Trim();

                        // Start_date and End_date are cut to minutes by CONVERT length 16, so the
                        // times sent always end in :00 seconds.
                        cmdStartDate = row["Start_date"].ToString().Trim();
                        cmdEndDate = row["End_date"].ToString().Trim();

                        commandNum = row["CommandNum"].ToString();

                        // Visitors go out as visitor_sync, everyone else as whitelist_sync.
                        if (isFk)
                        {
                            visitor = new Model.parking.visitor();
                            visitor.service = "visitor_sync";
                            visitor.uuid = comid;

                            visitor.parkid = heartbeat.parkid;
                            // visitor_id must be an integer. A non-numeric EmpID throws into the
                            // per-row catch.
                            visitor.visitor_id = int.Parse(row["EmpID"].ToString());
                            visitor.car_number = row["Chepai"].ToString().Trim();
                            if (visitor.car_number == "")
                            {
                                // Missing plates mark the command -100 and skip it. No message is
                                // sent and there is no 2-second pause.
                                get.Updata(-100, comid, "车牌号不能为空");
                                continue;
                            }
                            visitor.mobile = row["ShoujiHaoma"].ToString().Trim();
                            visitor.remark = "";
                            visitor.state = 1;

                            //默认本月
                            if (cmdStartDate != "")
                            {
                                // Begin time uses the first available of the command's Start_date,
                                // the person's RuzhiRq, and a fixed default.
                                visitor.begin_time = DateTime.Parse(cmdStartDate).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (ruzhiRq != "")
                            {
                                visitor.begin_time = DateTime.Parse(ruzhiRq).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else
                            {
                                visitor.begin_time = "2020-01-01 00:00:00";
                            }
                            if (cmdEndDate != "")
                            {
                                // End time uses the first available of the command's End_date, the
                                // person's LiZhiRq, and a fixed far-future default.
                                visitor.end_time = DateTime.Parse(cmdEndDate).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (liZhiRq != "")
                            {
                                visitor.end_time = DateTime.Parse(liZhiRq).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else
                            {
                                visitor.end_time = "2050-01-01 00:00:00";
                            }


                            // Commands 101 and 104 send a delete followed by an add, so a stale
                            // device entry is replaced.
                            if (commandNum == "101" || commandNum == "104")
                            {

                                // A visitor whose end time has already passed marks the command
                                // -100 and is not sent.
                                if (DateTime.Parse(visitor.end_time) < DateTime.Now)
                                {
                                    get.Updata(-100, comid, "访客时间已过");
                                    continue;
                                }
                                visitor.operate_type = 3;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(visitor);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "添加访客人员-先删除到佳顺车辆系统1：" + json);

                                // The device gets 3 seconds between the delete and the add, as the
                                // employee branch's own comment explains.
                                Thread.Sleep(3000);

                                visitor.operate_type = 1;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(visitor);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "添加访客人员到佳顺车辆系统2：" + json);
                            }
                            else if (commandNum == "103" || commandNum == "105")
                            {
                                // Commands 103 and 105 send only the delete, without checking the
                                // visitor's dates.
                                visitor.operate_type = 3;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(visitor);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "删除佳顺车辆系统访客人员车牌2：" + json);
                            }
                        }
                        else
                        {
                            #region 开始员工标准逻辑
                            uploadwhitelist = new Model.parking.uploadwhitelist();

                            uploadwhitelist.parkid = heartbeat.parkid;

                            uploadwhitelist.uuid = comid;
                            uploadwhitelist.service = "whitelist_sync";

                            // The plate is not trimmed here, unlike the visitor branch, so
                            // surrounding spaces are sent as stored.
                            uploadwhitelist.car_number = row["Chepai"].ToString();
                            if (uploadwhitelist.car_number == "")
                            {
                                get.Updata(-100, comid, "车牌号不能为空");
                                continue;
                            }
                            
                            // Builds a lowercase MD5 key from "parkid_plate", so each
                            // park-and-plate pair maps to a single entry in dicComid.
                            string plateKey = DBUtility.Util.GetMD5LowerCode(uploadwhitelist.parkid + "_" + uploadwhitelist.car_number);
                            uploadwhitelist.car_type = 0;
                            uploadwhitelist.card_type = 1;

                            //默认本月
                            if (cmdStartDate != "")
                            {
                                uploadwhitelist.startdate = DateTime.Parse(cmdStartDate).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (ruzhiRq != "")
                            {
                                uploadwhitelist.startdate = DateTime.Parse(ruzhiRq).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else
                            {
                                uploadwhitelist.startdate = "2020-01-01 00:00:00";
                            }
                            if (cmdEndDate != "")
                            {
                                uploadwhitelist.validdate = DateTime.Parse(cmdEndDate).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (liZhiRq != "")
                            {
                                uploadwhitelist.validdate = DateTime.Parse(liZhiRq).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else
                            {
                                uploadwhitelist.validdate = "2050-01-01 00:00:00";
                            }

                            // Fixed whitelist fields: no fee, a monthly period, and empty licence,
                            // address and location text.
                            uploadwhitelist.cardmoney = 0;
                            uploadwhitelist.period = "月";
                            uploadwhitelist.carusername = row["name"].ToString().Trim();
                            uploadwhitelist.carusertel = row["ShoujiHaoma"].ToString().Trim();

                            uploadwhitelist.drive_no = "";
                            uploadwhitelist.address = "";
                            uploadwhitelist.carlocate = "";
                            uploadwhitelist.create_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            uploadwhitelist.modify_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            // Every whitelist message carries this fixed operator value.
                            uploadwhitelist.@operator = "E7HR";

                            uploadwhitelist.limitdaytype = 0;
                            uploadwhitelist.remark = "";
                            uploadwhitelist.operate_type = 0;

                            // Reads the same column as at the top of the loop, so the value does
                            // not change.
                            comid = row["comid"].ToString();
                           
                            // Records the latest command ID for this park-and-plate key in the
                            // shared static map, overwriting any earlier one.
                            if (!CpTcpServerLock.dicComid.ContainsKey(plateKey))
                                CpTcpServerLock.dicComid.Add(plateKey, comid);
                            else
                            {
                                CpTcpServerLock.dicComid[plateKey] = comid;
                            }

                            // Same delete-then-add order as for visitors, with operate_type 3 and
                            // then 1.
                            if (commandNum == "101" || commandNum == "104")
                            {
                                uploadwhitelist.operate_type = 3;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(uploadwhitelist);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "添加人员-先删除到佳顺车辆系统1：" + json);

                                //车辆系统需要停顿几秒删除才删除干净
                                Thread.Sleep(3000);

                                uploadwhitelist.operate_type = 1;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(uploadwhitelist);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "添加人员到佳顺车辆系统2：" + json);
                            }
                            else if (commandNum == "103" || commandNum == "105")
                            {
                                // Commands 103 and 105 send only the delete.
                                uploadwhitelist.operate_type = 3;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(uploadwhitelist);
                                sendBytes = System.Text.Encoding.UTF8.GetBytes(json);
                                SendData(stripaddress, sendBytes,session);//发送
                                if (DBUtility.Util.WriteDebugLog) LogManage.WriteLog11("JS车牌", "删除佳顺车辆系统人员车牌2：" + json);
                            }
                            #endregion 开始员工标准逻辑

                        }

                      
                        // Stores the ip:port-to-parkid entry for later replies if it is missing.
                        var hID = LTP.Common.DataCache.GetCache(session.GetIpPort());
                        if (hID != null)
                        {
                            var queueID = (string)hID;                          
                        }
                        else
                        {
                            LTP.Common.DataCache.SetCache(session.GetIpPort(), heartbeat.parkid, DateTime.Now.AddHours(3), TimeSpan.Zero);                                           
                        }
                        // With the 3-second gap, a 101 or 104 command takes about 5 seconds in
                        // total.
                        Thread.Sleep(2000); //发送完成休息2秒去了
                    }
                    catch (Exception ex)
                    {
                        // Per-command errors are logged, and the command is left unmarked.
                        LogManage.WriteLog11(Model.AccessLog.AllLogType.停车车辆对接异常.ToString(), string.Format("佳顺车牌对接异常：{0}", ex.Message +ex.StackTrace));
                    }
                    finally
                    {

                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 创建房间属性
        /// </summary>
        public void CreateUPCol(string tableName,string dbNameStr, ref string col_updatetime, ref string col_status, ref string col_id, string callSoft)
        {
            //用于记录逻辑排除的操作（课测，房间不存在，车辆类型不匹配等）
           col_id = string.Format("UP_Id_{0}", callSoft);

            //2：已更新 ， 0：未更新 ， -1：异常
            col_status = string.Format("UP_Status_{0}", callSoft);

            //添加异常数据到更新时间里面会死循环
            col_updatetime = string.Format("UP_Time_{0}", callSoft);                      

            //如果没有上传这个字段，就创建它
            string sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1)
            end ", tableName, col_status,dbNameStr);
            // For callSoft chepai_1 the names are UP_Id_chepai_1, UP_Status_chepai_1 and
            // UP_Time_chepai_1. Adding the status column as NOT NULL with a default gives every
            // existing row -1, so their first sync becomes delandadd.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            BEGIN
            ALTER TABLE {2}{0} ADD {1} varchar(50) 
            END", tableName, col_id, dbNameStr);
            // Holds the card_id that whitelist replies store and that later delete messages send.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            //添加异常数据到更新时间里面会死循环
            sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime default '2000-01-01 00:00:00.000'
            end ", tableName, col_updatetime, dbNameStr);
            // The time column is nullable, so existing rows get NULL, not the default. The
            // statement below fills them in.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            sqlStr = string.Format(@"IF EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             update {2}{0} set {1}='2000-01-01 00:00:00.000' where {1} is null
            end ", tableName, col_updatetime, dbNameStr);
            // Backfills NULL times so the CONVERT and DATEDIFF comparisons in the selection query
            // have a value to compare.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);
        }

        /// <summary>
        /// 创建车场属性
        /// </summary>
        public void CreateUPChepaiCol(string dbNameStr,string tableName,string parkNum,ref string col_updatetime,ref string col_status, ref string col_error, ref string col_id,string callSoft)
        {
            // An underscore is added only when callSoft has none. For example, "x" becomes "_x",
            // while "chepai_1" stays as it is and gives UP_Status_<park>chepai_1.
            if (callSoft != "" && callSoft.IndexOf("_")<0)
            {
                callSoft = "_" + callSoft;
            }
            // Both parts are spliced into ALTER TABLE, so only letters, digits, _, @, # and $ are
            // accepted. On failure the method throws before any ref argument is changed.
            if (!IsIdentifierText(parkNum) || !IsIdentifierText(callSoft))
            {
                throw new ArgumentException("车场编号包含无效字符：" + parkNum);
            }
            //用于记录逻辑排除的操作（课测，房间不存在，车辆类型不匹配等）
            col_id = string.Format("UP_ID_{0}{1}", parkNum, callSoft);

            //2：已更新 ， 0：未更新 ， -1：异常
            col_status = string.Format("UP_Status_{0}{1}", parkNum, callSoft);

            // Same naming pattern as the id and status columns above: UP_Time_ followed by park
            // and device.
            col_updatetime = string.Format("UP_Time_{0}{1}",parkNum, callSoft);

            // Only the park-specific layout has an error column. CreateUPCol does not create one.
            col_error = string.Format("UP_Error_{0}{1}",parkNum, callSoft);

            // Looks the column up in the target database's syscolumns by table name. The column is
            // added only if it is missing, so repeated calls do nothing.
            string sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} int not null default(-1)
            end ", tableName, col_status, dbNameStr);
            // As in CreateUPCol, existing rows start at -1.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            BEGIN
            ALTER TABLE {2}{0} ADD {1} varchar(50) 
            END", tableName, col_id, dbNameStr);
            // varchar(50) column for the card_id returned by the device.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            BEGIN
            ALTER TABLE {2}{0} ADD {1} varchar(200) 
            END", tableName, col_error, dbNameStr);
            // varchar(200) column, larger than the id column.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            //添加异常数据到更新时间里面会死循环
            sqlStr = string.Format(@"IF NOT EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             alter table {2}{0} add {1} datetime default '2000-01-01 00:00:00.000'
            end ", tableName, col_updatetime, dbNameStr);
            // Nullable, so existing rows get NULL here as well.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);

            sqlStr = string.Format(@"IF EXISTS (select * from {2}syscolumns where id=(select id from {2}sysobjects where name='{0}') and name= '{1}' )
            begin
             update {2}{0} set {1}='2000-01-01 00:00:00.000' where {1} is null
            end ", tableName, col_updatetime, dbNameStr);
            // Replaces those NULLs with the same fixed default the column declares.
            DBUtility.DbHelperSQL.ExecuteSql(sqlStr);
        }


        /// <summary>
        /// 查找字符创
        /// </summary>
        /// <param name="strList">字符串数组</param>
        /// <param name="str">要查找的字符串</param>
        /// <returns></returns>
        public string SearchStr(string[] strList, String str)
        {
            // Returns str on the first exact, case-sensitive match and "" otherwise. A search for
            // "" therefore returns "" either way.
            foreach (string item in strList)
            {
                //相同满足条件
                if (str == item)
                {
                    return str;
                }
            }
            return "";
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Convert.ToString turns null and DBNull into "". Each single quote is doubled, so
            // O'Neil becomes O''Neil inside a '...' literal.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 判断字符串是否只包含SQL列名可用的字符
        /// </summary>
        private static bool IsIdentifierText(string value)
        {
            // A null or empty value passes. char.IsLetterOrDigit also accepts non-Latin letters,
            // so CJK park codes pass while '-' and spaces fail.
            foreach (char c in value ?? "")
            {
                // Any single character outside the allowed set rejects the whole value.
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '@' && c != '#' && c != '$')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the "test" probe to the configured ServeIP on the given port and reports whether
        /// one attempt succeeded. There are at most 3 attempts, with no delay between them.
        /// </summary>
        public bool StartClientListening(int port)
        {
            // Stays false unless an attempt completes its connect and send.
            bool ret = false;
            int attempts = 0;
            while (true)
            {
                attempts++;
                // Attempts 1 to 3 run. The fourth pass stops with false.
                if (attempts > 3)
                {
                    ret = false;
                    break;
                }
                try
                {
                    // Each attempt uses a new socket.
                    Socket socketSend = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // A ServeIP that is not a valid address throws here, and that counts as a
                    // failed attempt.
                    IPAddress ipAddr = IPAddress.Parse(DBUtility.Util.ServeIP);
                    IPEndPoint ipEnd = new IPEndPoint(ipAddr, port);
                    // Only sending has a 2000 ms timeout. Connect has none set.
                    socketSend.SendTimeout = 2000;
                    // Connect blocks until the server accepts or refuses the connection.
                    socketSend.Connect(ipEnd);
                    //向服务器发送 
                    byte[] bufr = System.Text.Encoding.UTF8.GetBytes("test");
                    socketSend.Send(bufr);
                    // The probe is sent and the socket disposed at once, so the server's receive
                    // thread sees the data and then the close.
                    socketSend.Dispose();
                    ret = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Failures are logged with the message only, and the loop tries again.
                    ret = false; LogManage.WriteLog11(Model.AccessLog.AllLogType.停车车辆对接异常.ToString(), string.Format("【StartClientListening】监听服务端TCP异常，{0}", ex.Message));
                }
                finally
                {
                }
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// 客户端连接会话
        /// </summary>
        public class MySession
        {
            /// <summary>
            /// Set by ListenConnecting when the connection is accepted.
            /// </summary>
            public Socket TcpSocket;
            /// <summary>
            /// Also the lock object that serialises AddQueue, dispose and ClearQueue for this
            /// client.
            /// </summary>
            public List<byte> m_Buffer = new List<byte>();

            /// <summary>
            /// Called from receive threads and sync threads alike.
            /// </summary>
            public void Send(byte[] buf)
            {
                // A null buffer is skipped without error.
                if (buf != null)
                {
                    TcpSocket.Send(buf);//发送给客户端
                }
            }
            /// <summary>
            /// 连接客户端IP
            /// </summary>
            /// <returns></returns>
            public string GetIp() 
            {
                // Returns only the address, without the port.
                IPEndPoint point = (IPEndPoint)TcpSocket.RemoteEndPoint; 
                string ip = point.Address.ToString();
                return ip;
            }

            /// <summary>
            /// 客户端ip+端口
            /// </summary>
            /// <returns></returns>
            public string GetIpPort()
            {
                // The "ip:port" text also serves as the dictionary key and the cache key for this
                // client's parkid.
                IPEndPoint point = (IPEndPoint)TcpSocket.RemoteEndPoint;
                return point.ToString();
            }

            public void Close()
            {
                // Shuts down both directions but does not release the socket.
                TcpSocket.Shutdown(SocketShutdown.Both);//只关闭发送和接收数据的链接
            }

            public byte[] GetBuffer(int startIndex, int size)
            {
                // Copies size bytes from startIndex and then removes everything before startIndex
                // + size. For example, on 10 bytes, GetBuffer(2,3) returns bytes 2 to 4 and leaves
                // bytes 5 to 9.
                byte[] b = new byte[size];
                m_Buffer.CopyTo(startIndex, b, 0, size);
                // The bytes before startIndex are dropped along with the bytes returned.
                m_Buffer.RemoveRange(0, startIndex + size);
                return b;
            }

            public void AddQueue(byte[] buffer)
            {
                // Appends at the end, so bytes keep their arrival order.
                m_Buffer.AddRange(buffer);
            }

            public void ClearQueue()
            {
                // Empties the buffer. ReceiveData calls this after each chunk.
                m_Buffer.Clear();
            }
        }

        /// <summary>
        /// 解析连接配置信息
        /// 取得分库的连接字符串
        /// </summary>
        public static void getCloudSite( string parkid,ref string dbNameStr,ref string retStr)
        {
            // Site mode "4" is the multi-tenant layout. In it the parkid must carry a tenant code
            // after '-'.
            string siteMode = DAL.cache.GetSiteAndAttendance();
            

            #region 分库处理
            string sqlItem = string.Empty;
            var key = "eCodeDic";
            string tenantDb = "";

            // For example, parkid P01-T2 gives park code P01 and tenant code T2. A parkid without
            // '-' uses the whole string as the park code, and a null parkid throws.
            var parkCode = parkid.Split('-')[0];
            // Only mode 4 switches database. Every other mode uses the default database.
            if (siteMode == "4")
            {
                //从数据字典里面查询
                if (parkid.Split('-').Length> 1)
                {
                    //获取分账套的库名和DB名   
                    Dictionary<string, string> codeNameDic = new Dictionary<string, string>();

                    // The map from tenant code to database name is cached for 3 hours under one
                    // key, so all parks share it.
                    var cache_t = LTP.Common.DataCache.GetCache(key);
                    if (cache_t != null)
                    {
                        codeNameDic = (Dictionary<string, string>)cache_t;
                    }
                    else
                    {
                        // Built from dbo.Enterprise in the default database when the cache is
                        // empty.
                        sqlItem = string.Format(@"select dbName,Memo,Code from dbo.Enterprise");
                        var dt = DBUtility.DbHelperSQL.Query(sqlItem).Tables[0];
                        for (int j = 0; j < dt.Rows.Count; j++)
                        {
                            // A duplicate Code makes Add throw, so the map is not cached and every
                            // call queries again.
                            codeNameDic.Add(dt.Rows[j]["Code"].ToString(), dt.Rows[j]["dbName"].ToString());
                        }
                        LTP.Common.DataCache.SetCache(key, codeNameDic, DateTime.Now.AddHours(3), TimeSpan.Zero);
                    }

                    // An unknown tenant code throws KeyNotFoundException to the caller. The prefix
                    // then becomes, for example, "Db2.dbo.", so "{0}EmpInfo" resolves to
                    // Db2.dbo.EmpInfo.
                    tenantDb = codeNameDic[parkid.Split('-')[1]];

                    //赋值库名给全局变量，用于发送心跳包
                    dbNameStr = tenantDb + ".dbo.";
                }
                else
                {
                    // Returns early without changing dbNameStr, so this thread keeps whatever
                    // prefix it had before.
                    retStr = "{\"service\": \"checkKey\", " + "\t\"result_code\": 1, " + "\t\"message\": \"认证失败，云模式账套有误\" }";
                    return;
                }
            }
            else
            {
                // An empty prefix leaves table names unqualified, and tenantDb stays "" for the
                // category lookup.
                dbNameStr = "";
            }
            #endregion

            #region 查询车场信息
            // Loads the ParkType categories from the tenant database, or with "" when not in
            // multi-tenant mode.
            DAL.AllCategory def = new DAL.AllCategory(tenantDb);
            List<Model.AllCategory> allCategory = def.GetModelList("ParkType");
            // Exact, case-sensitive match between CategoryCode and the park code without its
            // tenant part.
            Model.AllCategory cat = allCategory.Where(c => c.CategoryCode.Equals(parkCode)).FirstOrDefault();

            #endregion

            // Success requires only that the park exists. Nothing in the message itself is checked
            // against a key.
            if (cat != null)
            {
                retStr = "{\"service\": \"checkKey\", " + "\t\"result_code\": 0, " + "\t\"message\": \"认证成功\" }";
            }
            else
            {
                // The lookup result decides only the reply text. The history-column step below
                // runs either way.
                retStr = "{\"service\": \"checkKey\", " + "\t\"result_code\": 1, " + "\t\"message\": \"认证失败，无此车场\" }";
            }

            //进出记录表没有WebSerId字段就创建它
            string sqlHistory = string.Format(@"IF NOT EXISTS (select * from {1}syscolumns where id=(select id from {1}sysobjects where name='{0}') and name= 'WebSerId' )
            begin
                alter table {1}{0} add WebSerId VARCHAR(50)
            end", "tb_iocar_history", dbNameStr);
            // Runs on every call, including each heartbeat and reply. It adds the WebSerId column
            // to tb_iocar_history in the selected database only if the column is missing.
            DBUtility.DbHelperSQL.ExecuteSql(sqlHistory);
        }
    }
}
