/*
 * Binds locks to the lock service and sends them pending key registrations and deletions, keeping
 * the MachineEmp table in step. SetTask reads the cached lock list, splits it into one-row tasks
 * with GetTaskList, and queues YunModelAction.Beta on the thread pool once per task. Each Beta
 * call walks its rows: it checks or sets the machine's bindinglock flag, then handles the add and
 * delete requests fetched through GetRequest, calling Locks and writing SQL. Every counted Beta
 * call increments a shared counter, and when that counter reaches the task count the event SetTask
 * waits on is set.
 */
using DBUtility;
using Model;
using Model.FaceLock;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BLL.FaceLock
{
    using AccessLog = Model.AccessLog;
    public class TaskLock
    {


        /// <summary>
        /// Beta sets Processing back to false when the shared counter reaches the task count.
        /// </summary>
        public static class YunLock
        {
            public static object objLock = new object();
            public static bool Processing = false;
        }

        /// <summary>
        /// SetTask reads GroupOrder from here and sets Processing back to false when its batch ends
        /// or cannot start.
        /// </summary>
        public static class FaceLockLk
        {
            public static object objLock = new object();
            public static bool Processing = false;
            public static int GroupOrder = 0;

            public static bool hasSetYFUrl = false;

            public static Dictionary<string, bool> dbLock = new Dictionary<string, bool>();

            public static Dictionary<string, bool> dbHSUploadParaLock = new Dictionary<string, bool>();

        }

        /// <summary>
        /// 按任务分组，创建线程并执行
        /// </summary>
        public void SetTask(string ip, string deptid, string BStoken, string SiteAndAttendance)
        {
            // The lock list comes from the shared "Face_Locks" cache entry; when it is missing,
            // Locks.Setcache is asked to fill it and the cache is read a second time.
            List<LTPCache> lockList = new List<LTPCache>();
            object objCache = LTP.Common.DataCache.GetCache("Face_Locks");
            lockList = (List<LTPCache>)objCache;
            if (lockList == null)
            {
                Locks.Setcache();
                objCache = LTP.Common.DataCache.GetCache("Face_Locks");
                lockList = (List<LTPCache>)objCache;
            }

            // This starting value is replaced by TL.Count before it is used.
            int NeedCnt = 5;
            int TotalCnt = lockList.Count;

            int GroupOrder = FaceLockLk.GroupOrder;

            // A group size of 1 gives one task per lock: with 3 locks the tasks cover rows 0-0,
            // 1-1 and 2-2, with Order 1, 2 and 3.
            List<TaskList> TL = this.GetTaskList(TotalCnt, 1);


            // With an empty lock list, no tasks exist, so nothing is queued and only the
            // Processing flag is reset.
            if (TL.Count > 0)
            {
                bool IsSuccess = false;
                NeedCnt = TL.Count;
                // The event starts unset and is set by Beta once the counter reaches the task
                // count, so SetTask can stop waiting.
                ManualResetEvent eventX = new ManualResetEvent(false);
                // iMaxCount is the number of real tasks, so only the per-task items below decide
                // when the event is set.
                YunModelAction ymac = new YunModelAction(NeedCnt, ip, deptid, BStoken, SiteAndAttendance);
                ymac.eventX = eventX;

                try
                {
                    // This first item carries only Cookie 0 and no lock list, so Beta returns
                    // before it counts. If queuing it throws, the catch leaves IsSuccess false and
                    // no task is queued.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ymac.Beta), new TaskSomeState(0));
                    IsSuccess = true;
                }
                catch (Exception)
                {
                    IsSuccess = false;
                }
                finally { }
                if (IsSuccess)
                {
                    TaskList singleTask = null;
                    for (int i = 0; i < NeedCnt; i++)
                    {
                        singleTask = TL[i];
                        // Every item shares the same lockList reference and gets its own one-row
                        // range plus the GroupOrder read at the start.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(ymac.Beta), new TaskSomeState(singleTask.Order, lockList, singleTask.RowStart, singleTask.RowEnd, GroupOrder));
                    }
                    // WaitOne with -1 has no timeout, so this thread stays blocked until the
                    // counter in Beta reaches iMaxCount.
                    eventX.WaitOne(-1, true);
                    // All three branches reset Processing, so a batch that ran, one that failed to
                    // queue, and one with no tasks all end with the flag cleared.
                    FaceLockLk.Processing = false;
                }
                else
                {
                    FaceLockLk.Processing = false;
                }
            }
            else
            {
                FaceLockLk.Processing = false;
            }
        }
        /// <summary>
        /// Reads the DeptId app setting once and uses an empty string when it is absent. Beta
        /// passes this value to BindLock in place of the deptid given to the constructor.
        /// </summary>
        public static string BDeptId = System.Configuration.ConfigurationManager.AppSettings["DeptId"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["DeptId"].ToString();
        /// <summary>
        /// Holds the state for one batch. Every Beta call for the batch shares HashCount, iCount
        /// and eventX, so the last task to be counted can release the waiting SetTask.
        /// </summary>
        public class YunModelAction
        {
            public YunModelAction(int MaxCount, string _ip, string _deptid, string _BStoken, string _SiteAndAttendance)
            {
                // The table's starting capacity is the task count. Its keys are thread hash codes,
                // and each value counts how many Beta calls ran on that thread.
                HashCount = new Hashtable(MaxCount);
                this.iMaxCount = MaxCount;
                this.iCount = 0;
                ip = _ip;
                deptid = _deptid;
                BStoken = _BStoken;
                SiteAndAttendance = _SiteAndAttendance;
            }

            public static string infotxt;
            public Hashtable HashCount = null;
            /// <summary>
            /// Only Interlocked.Increment changes this counter, so pool threads finishing at the
            /// same time each add exactly one.
            /// </summary>
            public int iCount = 0;
            public int iMaxCount = 0;
            /// <summary>
            /// SetTask assigns this after construction and before queuing any item. Beta calls Set
            /// on it, so it has to be assigned before any counted task finishes.
            /// </summary>
            public ManualResetEvent eventX;
            private string ip = "";
            private string deptid = "";
            private string BStoken = "";
            private string SiteAndAttendance = "";

            /// <summary>
            /// Doubles each single quote so the value can sit inside a SQL string literal, e.g. a'b
            /// becomes a''b; null becomes an empty string.
            /// </summary>
            private static string Literal(object value)
            {
                return value == null ? "" : value.ToString().Replace("'", "''");
            }

            /// <summary>
            /// Processes the rows RowStart to RowEnd of the shared lock list. For each lock it
            /// binds the lock if needed, runs the lock's add-key requests, then its delete-key
            /// requests. It then sleeps and counts itself toward iMaxCount. Errors are logged at
            /// three levels: per request, per lock and per call.
            /// </summary>
            public void Beta(Object state)
            {
                try
                {
                    TaskSomeState taskState = (TaskSomeState)state;
                    // A null state or a state with no lock list returns here, before the counter
                    // is touched. This is how the first, empty item leaves without counting.
                    if (taskState == null) return;
                    if (taskState.dt == null) return;
                    System.Collections.Generic.List<Model.LTPCache> lockList = taskState.dt;
                    int RowStart = taskState.RowStart;
                    int RowEnd = taskState.RowEnd;

                    //按组序号
                    int GroupOrder = taskState.GroupOrder;
                    DateTime dtStart = DateTime.Now;

                    try
                    {
                        // The lock is needed because several pool threads update the same
                        // Hashtable. If this bookkeeping throws, the method returns at once and
                        // this call is never counted in iCount.
                        lock (HashCount)
                        {
                            if (!HashCount.ContainsKey(Thread.CurrentThread.GetHashCode())) HashCount.Add(Thread.CurrentThread.GetHashCode(), 0);
                            HashCount[Thread.CurrentThread.GetHashCode()] = (int)HashCount[Thread.CurrentThread.GetHashCode()] + 1;
                        }
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    if (lockList != null)
                    {
                        string DBName = "";
                        string macSn = "";
                        Model.LTPCache macLocal = null;

                        // RowEnd is inclusive, so the loop reads lockList[RowEnd].
                        if (RowEnd <= lockList.Count)
                        {
                            for (int i = RowStart; i <= RowEnd; i++)
                            {
                                // Each lock is handled on its own: a failure inside the try below
                                // is logged with the lock's serial and DBName, and the loop goes
                                // on to the next row.
                                macLocal = lockList[i];

                                // DBName and machine_sn are trimmed before they are put into SQL
                                // text and compared with MachineEmp rows.
                                DBName = macLocal.DBName.Trim();
                                macSn = macLocal.machine_sn.Trim();

                                string strMacMain = "";
                                string sql2 = "";
                                string keySql = "";
                                DataTable dt = null;
                                string errTxt = "";
                                switch (SiteAndAttendance)
                                {
                                    // Type "1" works on tables in the connection's current
                                    // database; every other type prefixes each table with the
                                    // lock's DBName.
                                    case "1":
                                        // Adds the bindinglock column only when it is missing, so
                                        // the select below can always filter on it.
                                        strMacMain = "IF NOT EXISTS (select * from syscolumns where id=(select id from sysobjects where name='machines') and name= 'bindinglock' ) ALTER TABLE dbo.machines ADD bindinglock varchar(20)";
                                        DbHelperSQL.ExecuteSql(strMacMain);
                                        // A row comes back only when the lock is already marked
                                        // bound, is devType 94 and is not deleted.
                                        strMacMain = string.Format("select * from dbo.machines where machine_sn='{0}' and devType=94 and bindinglock='是' and Deleted=0", Literal(macSn));
                                        break;
                                    default:
                                        strMacMain = "IF NOT EXISTS (select * from " + DBName + ".dbo.syscolumns where id=(select id from " + DBName + ".dbo.sysobjects where name='machines') and name= 'bindinglock' ) ALTER TABLE " + DBName + ".dbo.machines ADD bindinglock varchar(20)";
                                        DbHelperSQL.ExecuteSql(strMacMain);
                                        strMacMain = string.Format("select * from {0}.dbo.machines where machine_sn='{1}' and devType=94 and bindinglock='是' and Deleted=0", DBName, Literal(macSn));
                                        break;
                                }

                                // With no matching machine row, the lock is treated as unbound and
                                // a bind is attempted.
                                DataTable macDt = DbHelperSQL.Query(strMacMain).Tables[0];

                                if (macDt == null || macDt.Rows.Count <= 0)
                                {
                                    //去绑定锁
                                    errTxt = "";
                                    // An empty errTxt after the call is what counts as success;
                                    // the returned value is not checked for that.
                                    var bindResult = Locks.BindLock(macSn, ip, TaskLock.BDeptId, BStoken, ref errTxt);

                                    // Marking the machine bound makes the next pass find a row in
                                    // the select above and skip binding.
                                    if (string.IsNullOrEmpty(errTxt))
                                    {
                                        switch (SiteAndAttendance)
                                        {
                                            case "1":
                                                sql2 = string.Format("update dbo.machines set bindinglock='是' where machine_sn='{0}' and devType=94 and Deleted=0", Literal(macSn));
                                                break;
                                            default:
                                                sql2 = string.Format("update {0}.dbo.machines set bindinglock='是' where machine_sn='{1}' and devType=94 and Deleted=0", DBName, Literal(macSn));
                                                break;
                                        }
                                        DbHelperSQL.ExecuteSql(sql2);
                                    }
                                    else
                                    {
                                        // A failed bind is only logged; the lock's pending key
                                        // requests below are still processed.
                                        LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), macSn + "绑定锁失败：" + errTxt);
                                    }
                                }

                                try
                                {
                                    DAL.FaceLock.GetRequest getRequestModel = new DAL.FaceLock.GetRequest(macLocal);
                                    // Fetches the pending add-key requests for this lock by serial
                                    // and device type.
                                    List<Model.FaceLock.RegBody> dtRegKeys = getRequestModel.GetAddempsItem(macLocal.machine_sn, macLocal.devType);
                                    if (dtRegKeys.Count > 0)
                                    {
                                        errTxt = "";

                                        for (int j = 0; j < dtRegKeys.Count; j++)
                                        {
                                            try
                                            {
                                                // errTxt is cleared before each request, so an
                                                // earlier request's error does not mark this one as
                                                // failed.
                                                errTxt = ""; var rdata = Locks.RegKey(macSn, ip, dtRegKeys[j], BStoken, ref errTxt);
                                                // The request body is logged after the call whether
                                                // it succeeded or not.
                                                BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "注册钥匙参数：" + Newtonsoft.Json.JsonConvert.SerializeObject(dtRegKeys[j]));
                                                if (string.IsNullOrEmpty(errTxt))
                                                {
                                                    switch (SiteAndAttendance)
                                                    {
                                                        case "1":
                                                            // Convert.ToInt64 throws on a userFlag that is not
                                                            // numeric; the catch for this request logs it and
                                                            // the loop moves on.
                                                            sql2 = "select Kaoqinhao,Gonghao,Name,DeptID,Empid from EmpInfo where status=1 and Empid=" + Convert.ToInt64(dtRegKeys[j].userFlag);
                                                            dt = DbHelperSQL.Query(sql2).Tables[0];
                                                            if (dt.Rows.Count > 0)
                                                            {
                                                                // Finds the employee's active key rows (isstate
                                                                // above 0) on live devType 94 machines, matched by
                                                                // Kaoqinhao or Empid, oldest AddTime first. Only the
                                                                // first row decides which case applies.
                                                                keySql = string.Format("SELECT a.machine_sn,a.IC FROM dbo.MachineEmp a INNER JOIN dbo.Machines b ON a.machine_sn=b.machine_sn WHERE b.devType=94 and b.Deleted=0 and a.isstate>0 AND DeptID={0} AND (Kaoqinhao ='{1}' or EmpID='{2}') order by AddTime", dt.Rows[0]["DeptID"].ToString(), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));

                                                                var mylockemp = DbHelperSQL.Query(keySql).Tables[0];
                                                                if (mylockemp.Rows.Count > 0)
                                                                {
                                                                    string mymacSn = macSn;
                                                                    // The key sits on another lock. It is deleted there
                                                                    // and, if the lock service accepts the delete, the old
                                                                    // rows are set to isstate -1; then a new row is written
                                                                    // for this lock with the key code just issued.
                                                                    if (mylockemp.Rows[0]["machine_sn"].ToString() != macSn)
                                                                    {
                                                                        mymacSn = mylockemp.Rows[0]["machine_sn"].ToString();

                                                                        // int.Parse throws when the stored IC is not a
                                                                        // number, which sends this request to its catch
                                                                        // before anything is written.
                                                                        var delobj = new Model.FaceLock.Delquery() { deleteType = 2, keyCode = int.Parse(mylockemp.Rows[0]["IC"].ToString()) };
                                                                        var delrdata = Locks.DelKey(mymacSn, ip, delobj, BStoken, ref errTxt);

                                                                        BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "删除钥匙编号：" + mylockemp.Rows[0]["IC"].ToString() + (string.IsNullOrEmpty(errTxt) ? "成功" : "失败：" + errTxt));

                                                                        sql2 = string.Format("update dbo.MachineEmp set isstate=-1,AddTime=getdate() WHERE machine_sn='{0}' AND DeptID={1} and isstate>0 AND (Kaoqinhao ='{2}' or EmpID='{3}') ", Literal(mymacSn), dt.Rows[0]["DeptID"].ToString(), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));
                                                                        // The old lock's rows are retired only when its
                                                                        // delete succeeded. The insert built next is still
                                                                        // executed after the switch either way.
                                                                        if (string.IsNullOrEmpty(errTxt)) DbHelperSQL.ExecuteSql(sql2);

                                                                        sql2 = string.Format("INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface,comid,EmpID,isstate) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10})", Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Name"]), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Literal(rdata.keyCode), "", Literal(dt.Rows[0]["DeptID"]), "1", dtRegKeys[j].ID, dt.Rows[0]["Empid"].ToString(), 1);
                                                                    }
                                                                    else
                                                                    {
                                                                        // When the key is already on this lock, its rows
                                                                        // keep their state history: isstate 1 becomes 2, and
                                                                        // IC, comid and face_template take the new values.
                                                                        sql2 = string.Format("update dbo.MachineEmp set isstate=isstate+1,AddTime=getdate(),IC='{4}',comid={5},face_template='{6}' WHERE machine_sn='{0}' and isstate>0 AND DeptID={1} AND (Kaoqinhao ='{2}' or EmpID='{3}') ", Literal(macSn), dt.Rows[0]["DeptID"].ToString(), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]), Literal(rdata.keyCode), dtRegKeys[j].ID, Literal(dtRegKeys[j].keyInfo));
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // With no active row anywhere, a new row is written
                                                                    // with isstate 1, hasface '1', comid set to the
                                                                    // request ID, and IC set to the key code from
                                                                    // RegKey.
                                                                    sql2 = string.Format("INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface,comid,EmpID,isstate) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10})", Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Name"]), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Literal(rdata.keyCode), "", Literal(dt.Rows[0]["DeptID"]), "1", dtRegKeys[j].ID, dt.Rows[0]["Empid"].ToString(), 1);
                                                                }
                                                            }
                                                            break;
                                                        default:
                                                            // Unlike type "1", this lookup reads no DeptID, and
                                                            // the MachineEmp rows written in this branch carry
                                                            // no DeptID.
                                                            sql2 = "select Kaoqinhao,Gonghao,Name,Empid from " + DBName + ".dbo.EmpInfo where status=1 and Empid=" + Convert.ToInt64(dtRegKeys[j].userFlag);
                                                            dt = DbHelperSQL.Query(sql2).Tables[0];
                                                            if (dt.Rows.Count > 0)
                                                            {
                                                                // Only placeholders {1} and {2} occur in this text.
                                                                // The query is limited to the DBName database and
                                                                // has no DeptID filter.
                                                                keySql = "SELECT a.machine_sn,a.IC FROM " + DBName + ".dbo.MachineEmp a INNER JOIN " + DBName + ".dbo.Machines b ON a.machine_sn=b.machine_sn WHERE b.devType=94 and b.Deleted=0 and a.isstate>0 AND (Kaoqinhao ='{1}' or EmpID='{2}') order by AddTime";
                                                                var sql3 = string.Format(keySql, Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));


                                                                var mylockemp = DbHelperSQL.Query(sql3).Tables[0];
                                                                if (mylockemp.Rows.Count > 0)
                                                                {
                                                                    string mymacSn = macSn;
                                                                    if (mylockemp.Rows[0]["machine_sn"].ToString() != macSn)
                                                                    {
                                                                        mymacSn = mylockemp.Rows[0]["machine_sn"].ToString();

                                                                        var delobj = new Model.FaceLock.Delquery() { deleteType = 2, keyCode = int.Parse(mylockemp.Rows[0]["IC"].ToString()) };
                                                                        var delrdata = Locks.DelKey(mymacSn, ip, delobj, BStoken, ref errTxt);

                                                                        BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "删除钥匙编号：" + mylockemp.Rows[0]["IC"].ToString() + (string.IsNullOrEmpty(errTxt) ? "成功" : "失败：" + errTxt));

                                                                        sql2 = string.Format("update " + DBName + ".dbo.MachineEmp set isstate=-1,AddTime=getdate() WHERE machine_sn='{0}' and isstate>0 AND (Kaoqinhao ='{1}' or EmpID='{2}')", Literal(mymacSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));
                                                                        if (string.IsNullOrEmpty(errTxt)) DbHelperSQL.ExecuteSql(sql2);

                                                                        // Differs from the type "1" insert: the table is
                                                                        // [DBName].dbo.MachineEmp and the request's keyInfo
                                                                        // goes into face_template.
                                                                        sql2 = string.Format("INSERT INTO [{6}].dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface,comid,face_template,EmpID,isstate) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{7}',{8},'{9}',{10},{11})", Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Name"]), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Literal(rdata.keyCode), "", DBName, "1", dtRegKeys[j].ID, Literal(dtRegKeys[j].keyInfo), dt.Rows[0]["Empid"].ToString(), 1);

                                                                    }
                                                                    else
                                                                    {
                                                                        // As in type "1", the same-lock case raises isstate
                                                                        // by one and stores the new key code, request ID and
                                                                        // keyInfo.
                                                                        sql2 = "update " + DBName + ".dbo.MachineEmp set isstate=isstate+1,AddTime=getdate(),IC='{3}',comid={4},face_template='{5}' WHERE machine_sn='{0}' and isstate>0 AND (Kaoqinhao ='{1}' or EmpID='{2}') ";
                                                                        sql2 = string.Format(sql2, Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]), Literal(rdata.keyCode), dtRegKeys[j].ID, Literal(dtRegKeys[j].keyInfo));
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    sql2 = string.Format("INSERT INTO [{6}].dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface,comid,face_template,EmpID,isstate) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{7}',{8},'{9}',{10},{11})", Literal(macSn), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Name"]), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Literal(rdata.keyCode), "", DBName, "1", dtRegKeys[j].ID, Literal(dtRegKeys[j].keyInfo), dt.Rows[0]["Empid"].ToString(), 1);
                                                                }
                                                            }
                                                            break;
                                                    }
                                                    // If no employee row was found, sql2 still holds the
                                                    // EmpInfo select, so this line runs that select
                                                    // again and no MachineEmp row changes.
                                                    DbHelperSQL.ExecuteSql(sql2);
                                                    // Updata is called with 1 on both the success and
                                                    // failure paths; only the message differs, carrying
                                                    // either the RegKey result as JSON or errTxt.
                                                    getRequestModel.Updata(1, dtRegKeys[j].comtype, dtRegKeys[j].ID, "注册钥匙成功:" + Newtonsoft.Json.JsonConvert.SerializeObject(rdata));
                                                    BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "注册钥匙成功");
                                                }
                                                else
                                                {
                                                    getRequestModel.Updata(1, dtRegKeys[j].comtype, dtRegKeys[j].ID, "注册钥匙失败：" + errTxt);
                                                    BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "注册钥匙失败：" + errTxt);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // An exception here ends only this request; the loop
                                                // goes on to the next add request for the same lock.
                                                LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), string.Format("设备-{0}注册钥匙异常:{1}", macSn, ex.Message + ex.StackTrace));
                                            }
                                            finally { }
                                        }
                                    }

                                    // Delete requests are fetched and sent after all add requests
                                    // for this lock have been handled.
                                    var dtDeleteKeys = getRequestModel.GetDeleteempsItem(macLocal.machine_sn, macLocal.devType);
                                    if (dtDeleteKeys.Count > 0)
                                    {
                                        errTxt = "";
                                        for (int j = 0; j < dtDeleteKeys.Count; j++)
                                        {
                                            try
                                            {
                                                // Here success is tested with IsNullOrWhiteSpace, so
                                                // an errTxt made only of spaces also counts as
                                                // success.
                                                errTxt = ""; var rdata = Locks.DelKey(macSn, ip, dtDeleteKeys[j], BStoken, ref errTxt);
                                                if (string.IsNullOrWhiteSpace(errTxt))
                                                {
                                                    switch (SiteAndAttendance)
                                                    {
                                                        case "1":
                                                            sql2 = "select Kaoqinhao,Gonghao,Name,DeptID,Empid from dbo.EmpInfo where status=1 and Empid=" + Convert.ToInt64(dtDeleteKeys[j].userFlag);
                                                            dt = DbHelperSQL.Query(sql2).Tables[0];
                                                            if (dt.Rows.Count > 0)
                                                            {
                                                                // Only this lock's active rows for the employee are
                                                                // set to isstate -1; key rows on other locks are
                                                                // left as they are.
                                                                sql2 = string.Format("update dbo.MachineEmp set isstate=-1,AddTime=getdate() WHERE machine_sn='{0}' AND DeptID={1} and isstate>0 AND (Kaoqinhao ='{2}' or EmpID='{3}')", Literal(macSn), dt.Rows[0]["DeptID"].ToString(), Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));
                                                            }
                                                            break;
                                                        default:
                                                            sql2 = "select Kaoqinhao,Gonghao,Name,DeptID,Empid from " + DBName + ".dbo.EmpInfo where status=1 and Empid=" + Convert.ToInt64(dtDeleteKeys[j].userFlag);
                                                            dt = DbHelperSQL.Query(sql2).Tables[0];
                                                            if (dt.Rows.Count > 0)
                                                            {
                                                                // The database name goes into brackets as
                                                                // placeholder {1}, while {0} carries the lock
                                                                // serial.
                                                                sql2 = string.Format("update [{1}].dbo.MachineEmp set isstate=-1,AddTime=getdate() WHERE machine_sn='{0}' and isstate>0 AND (Kaoqinhao ='{2}' or EmpID='{3}')", Literal(macSn), DBName, Literal(dt.Rows[0]["Kaoqinhao"]), Literal(dt.Rows[0]["Empid"]));
                                                            }
                                                            break;
                                                    }
                                                    // As with adds, when no employee row is found, sql2
                                                    // still holds the select, and that select is what
                                                    // runs here.
                                                    DbHelperSQL.ExecuteSql(sql2);
                                                    getRequestModel.Updata(1, dtDeleteKeys[j].comtype, dtDeleteKeys[j].ID, "删除钥匙成功:" + Newtonsoft.Json.JsonConvert.SerializeObject(rdata));
                                                    BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "删除钥匙成功");
                                                }
                                                else
                                                {
                                                    // A failed delete is recorded through Updata with
                                                    // the same first argument 1, and the MachineEmp rows
                                                    // stay unchanged.
                                                    getRequestModel.Updata(1, dtDeleteKeys[j].comtype, dtDeleteKeys[j].ID, "删除钥匙失败：" + errTxt);
                                                    BLL.LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), "删除钥匙失败：" + errTxt);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                LogManage.WriteLog11(AccessLog.AllLogType.HangUpService.ToString(), string.Format("设备-{0}删除钥匙异常:{1}", macSn, ex.Message + ex.StackTrace));
                                            }
                                            finally { }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // This catch covers the add and delete work for one lock, so
                                    // an error while fetching requests skips only this lock.
                                    LogManage.WriteLog(AccessLog.AllLogType.HangUpService.ToString(), string.Format("人脸锁{0}-{1}W接口对接异常，信息如下:{2}", macSn, DBName, ex.Message + ex.StackTrace), DBName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The outermost catch logs without a DBName. Control still reaches the sleep
                    // and the count below.
                    LogManage.WriteLog(AccessLog.AllLogType.HangUpService.ToString(), string.Format("人脸锁接口服务异常，信息如下:{0}", ex.Message + ex.StackTrace));
                }
                finally { }

                // The two-second pause comes before the count, so SetTask's wait lasts at least
                // that long after the last task finishes its rows.
                System.Threading.Thread.Sleep(2000);
                System.Threading.Interlocked.Increment(ref iCount);//对计数器执行安全的递增操作
                // When the counter reaches the task count, YunLock.Processing is cleared and the
                // event is set, which releases SetTask.
                if (iCount == iMaxCount)
                {
                    YunLock.Processing = false;
                    eventX.Set();
                }
            }
        }

        #region 工具
        /// <summary>
        /// 根据任务数，组数；整定每组的任务列
        /// </summary>
        /// <param name="total"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        private List<TaskList> GetTaskList(int total, int group)
        {
            // Works out how many groups of size group are needed to cover total rows, rounding up.
            // Each group gets inclusive start and end indices.
            int m = group;
            int NeedCnt = total / m;
            int surplus = total % m;
            int RowStart = 0, RowEnd = 0;
            // A remainder adds one more, shorter group: total 5 with group 2 gives 2 full groups
            // plus 1, so NeedCnt is 3.
            if (surplus > 0) NeedCnt = NeedCnt + 1;
            List<TaskList> TL = new List<TaskList>();

            for (int i = 1; i <= NeedCnt; i++)
            {
                RowStart = (i - 1) * m;
                // With group 1, row i of the task list covers RowStart = RowEnd = i - 1, so task 3
                // covers index 2 only.
                RowEnd = i * m - 1;
                // With group 1, RowEnd is i - 1, which is always below total, so this clamp never
                // changes a value.
                if (RowEnd > total) RowEnd = total - 1;
                TL.Add(new TaskList(i, RowStart, RowEnd));
            }
            return TL;
        }
        /// <summary>
        /// The work item passed to Beta: the shared lock list plus the inclusive row range that one
        /// call handles.
        /// </summary>
        public class TaskSomeState
        {
            public TaskSomeState(int _Cookie, System.Collections.Generic.List<Model.LTPCache> _dt, int _RowStart, int _RowEnd, int _GroupOrder)
            {
                this.Cookie = _Cookie;
                this.dt = _dt;
                this.RowStart = _RowStart;
                this.RowEnd = _RowEnd;
                this.GroupOrder = _GroupOrder;
            }
            /// <summary>
            /// Used only for the first queued item; it sets no lock list, so Beta ignores it.
            /// </summary>
            public TaskSomeState(int _Cookie)
            {
                this.Cookie = _Cookie;
            }
            /// <summary>
            /// Holds the task's Order, or 0 for the first, empty item.
            /// </summary>
            public int Cookie;
            public System.Collections.Generic.List<Model.LTPCache> dt = null;
            public System.Data.DataTable dtDept = null;
            public int RowStart = 0;
            public int RowEnd = 0;
            public int GroupOrder = 0;
        }

        /// <summary>
        /// One task's slice of the lock list: Order counts from 1, and RowStart and RowEnd are
        /// inclusive indices into the list.
        /// </summary>
        public class TaskList
        {
            public TaskList(int _Order, int _RowStart, int _RowEnd)
            {
                this.Order = _Order;
                this.RowStart = _RowStart;
                this.RowEnd = _RowEnd;
            }

            int _Order = 0;
            public int Order
            {
                get { return _Order; }
                set { _Order = value; }
            }

            int _RowStart = 0;
            /// <summary>
            /// 多线程处理时某线程的开始行
            /// </summary>
            public int RowStart
            {
                get { return _RowStart; }
                set { _RowStart = value; }
            }

            int _RowEnd = 0;
            /// <summary>
            /// 多线程处理时某线程的结束行
            /// </summary>
            public int RowEnd
            {
                get { return _RowEnd; }
                set { _RowEnd = value; }
            }
        }
        #endregion
    }
}
