/*
 * Runs one pass of background work over each enterprise database listed in the Enterprise table.
 * YunModel reads that list, which is cached for five minutes, and splits it into row ranges. It
 * queues one thread-pool item per range, plus a leading item that carries no table, then blocks
 * until the last counted item signals. YunModelAction processes each database through WOBLL with
 * device and employee pushes and then commands, while YunModelOpenDoorAction only asks WOBLL for
 * door-open requests. The caller and the items share a counter and a ManualResetEvent, and they
 * coordinate through the static flags and per-database dictionaries in YunModelLock, YunLock and
 * YunOpenDoorLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Threading;
using System.Collections;

namespace BLL.WO
{
    /// <summary>
    /// Holds the settings handed to its constructor and passes them into each action object it
    /// builds; apart from these settings it keeps no state between calls.
    /// </summary>
    public class YunModel
    {
        //云帆
        private string yf_AppKey;
        private string yf_AppSecret;
        private string yf_AppId;
        private string photoPath;
        private string yf_Url1;
        private string yf_Url2;
        private string yf_Url3;

        private string SiteAndAttendance;
        public YunModel(string _yf_AppKey, string _yf_AppSecret
            , string _yf_AppId, string _photoPath, string _SiteAndAttendance
          , string _yf_Url1, string _yf_Url2, string _yf_Url3)
        {
            yf_AppKey = _yf_AppKey;
            yf_AppSecret = _yf_AppSecret;
            yf_AppId = _yf_AppId;
            photoPath = _photoPath;
            SiteAndAttendance = _SiteAndAttendance;
            yf_Url1 = _yf_Url1;
            yf_Url2 = _yf_Url2;
            yf_Url3 = _yf_Url3;
        }

        /// <summary>
        /// 获取云账套远程访问地址
        /// </summary>
        /// <param name="refresh">是否刷新缓存</param>
        /// <returns></returns>
        public System.Data.DataTable GetAllMac(bool refresh)
        {
            // The cache key is fixed, so every YunModel instance in the process reads and
            // refreshes the same cached entry.
            string cachekey = "YunModel_MacHS";
            // Starts as an empty table with no columns. If the query below throws, this empty
            // table is returned, so callers see zero rows rather than an exception.
            System.Data.DataTable dt = new System.Data.DataTable();
            object objModel = LTP.Common.DataCache.GetCache(cachekey);
            // Passing refresh = true skips the cache and forces a fresh query.
            if (objModel != null && !refresh)
            {
                dt = ((System.Data.DataTable)objModel);
            }
            else
            {
                try
                {
                    // Only tenants whose status is active and whose current date falls within the
                    // registration window are returned. The 'ralsatia' code is always included.
                    string strsql = "select  Code,DBName from  Enterprise where (Status=1 and GETDATE()>=RegDate and GETDATE()<=EndDate) or code ='ralsatia' ";
                    // Tables[0] is the single result set of this select, with columns Code and
                    // DBName.
                    dt = DBUtility.DbHelperSQL.Query(strsql).Tables[0];
                    // The table is stored with an expiry five minutes ahead, so a freshly fetched
                    // list is reused by later non-refresh calls for up to that long, even if
                    // enterprises change meanwhile.
                    LTP.Common.DataCache.SetCache(cachekey, dt, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                }
                catch (Exception err)
                {
                    // Failures are only logged, so a refresh request still returns a table; an
                    // empty one in this case.
                    LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("获取云账套信息异常，信息如下:{0}", err.Message));
                }
            }
            return dt;
        }

        /// <summary>
        /// Splits row indices 0..total-1 into consecutive inclusive ranges of group rows each,
        /// numbered from 1. Example: total 7 and group 3 give countNum 2 with remainder 1, so three
        /// ranges: 1 covers 0-2, 2 covers 3-5, and 3 covers 6-8, clamped to 6-6. A total of 0 gives
        /// an empty list; group must be non-zero or the division throws.
        /// </summary>
        private List<TaskList> GetTaskList(int total, int group)
        {
            int perThreadCount = group; // 每个线程处理的条数
            int countNum = total / perThreadCount;
            int countYu = total % perThreadCount;
            int RowStart = 0;
            int RowEnd = 0;
            if (countYu > 0)
            {
                countNum++; // 取余后如果大于0 则还需要一条线程处理
            }
            List<TaskList> tlist = new List<TaskList>();
            for (int i = 1; i <= countNum; i++)
            {
                RowStart = (i - 1) * perThreadCount;
                RowEnd = (i * perThreadCount) - 1;
                // Only the last range can overrun, and only when total is not a multiple of group;
                // clamping keeps RowEnd a valid row index.
                if (RowEnd >= total)
                {
                    RowEnd = total - 1;
                }
                tlist.Add(new TaskList(i, RowStart, RowEnd));
            }
            return tlist;
        }

        //调用线程组处理
        public void SetTask(string token)
        {
            // Runs one full pass over the enterprise list and blocks the calling thread until
            // every range item has finished; the cached table is used unless it has expired.
            System.Data.DataTable dt = GetAllMac(false);
            int maxGpCount = 5;  //1个线程池  最多5个线程 单数
            int CompanyCount = dt.Rows.Count; //公司总数
            // A snapshot of the shared group number, copied into the state of each range item.
            int GroupOrder = YunModelLock.GroupOrder;
            //要分配的线程组总数

            List<TaskList> tlist = GetTaskList(CompanyCount, 1);
            // Because group is 1, every enterprise row gets its own item, so tlist.Count equals
            // the row count; with zero rows it goes straight to clearing the flag.
            if (tlist.Count > 0)
            {
                bool hasWrite = false;
                // The action's completion target must equal the number of range items queued
                // below, so the initial 5 is replaced by tlist.Count.
                maxGpCount = tlist.Count;
                // Created unsignalled; only the item whose increment brings iCount to iMaxCount
                // sets it.
                ManualResetEvent eventX = new ManualResetEvent(false);
                YunModelAction action = new YunModelAction(maxGpCount, yf_AppKey, yf_AppSecret
                   , yf_AppId, photoPath, SiteAndAttendance, yf_Url1, yf_Url2, yf_Url3, token);
                // Assigned before anything is queued, because any counted Beta call may call Set
                // on it.
                action.eventX = eventX;

                try
                {
                    // This first item carries no table, so Beta returns early for it, inside its
                    // try and before the counter, which therefore ends at iMaxCount.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(action.Beta), new TaskSomeState(0));
                    // hasWrite only records that queuing the leading item did not throw; the range
                    // items are queued only after that succeeds.
                    hasWrite = true;
                }
                catch (Exception)
                {
                    hasWrite = false;
                }
                finally
                {

                }

                if (hasWrite)
                {
                    TaskList _tasklist = null;
                    for (int j = 0; j < maxGpCount; j++)
                    {
                        _tasklist = tlist[j];
                        // Every item receives the same DataTable instance and runs on the same
                        // action object, so iCount, HashCount and eventX are shared across pool
                        // threads.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(action.Beta), new TaskSomeState(_tasklist.Order, dt, _tasklist.RowStart, _tasklist.RowEnd, GroupOrder));
                    }
                    // Infinite timeout: this returns only after iMaxCount range items have each
                    // incremented iCount.
                    eventX.WaitOne(-1, true);
                    // Each path out of SetTask, including the two below, clears
                    // YunModelLock.Processing.
                    YunModelLock.Processing = false;
                }
                else
                {
                    YunModelLock.Processing = false;
                }

            }
            else
            {
                YunModelLock.Processing = false;
            }
        }


        //调用线程组处理
        public void SetOpenTask(string token)
        {
            // Same scheme as SetTask, but with YunModelOpenDoorAction, and on each path out it
            // clears YunOpenDoorLock.Processing instead.
            System.Data.DataTable dt = GetAllMac(false);
            int maxGpCount = 5;  //1个线程池  最多5个线程 单数
            int CompanyCount = dt.Rows.Count; //公司总数
            int GroupOrder = YunModelLock.GroupOrder;
            //要分配的线程组总数

            List<TaskList> tlist = GetTaskList(CompanyCount, 1);
            if (tlist.Count > 0)
            {
                bool hasWrite = false;
                maxGpCount = tlist.Count;
                ManualResetEvent eventX = new ManualResetEvent(false);
                YunModelOpenDoorAction action = new YunModelOpenDoorAction(maxGpCount, yf_AppKey, yf_AppSecret
                   , yf_AppId, photoPath, SiteAndAttendance, yf_Url1, yf_Url2, yf_Url3, token);
                action.eventX = eventX;
                try
                {
                    // As in SetTask, this item has no table, so it returns before counting and
                    // does not count toward completion.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(action.Beta), new TaskSomeState(0));
                    hasWrite = true;
                }
                catch (Exception)
                {
                    hasWrite = false;
                }
                finally
                {

                }
                if (hasWrite)
                {
                    TaskList _tasklist = null;
                    for (int j = 0; j < maxGpCount; j++)
                    {
                        _tasklist = tlist[j];
                        ThreadPool.QueueUserWorkItem(new WaitCallback(action.Beta), new TaskSomeState(_tasklist.Order, dt, _tasklist.RowStart, _tasklist.RowEnd, GroupOrder));
                    }
                    // Blocks until the last counted door-open item calls Set.
                    eventX.WaitOne(-1, true);
                    YunOpenDoorLock.Processing = false;
                }
                else
                {
                    YunOpenDoorLock.Processing = false;
                }

            }
            else
            {
                YunOpenDoorLock.Processing = false;
            }
        }

    }

    //调用线程池
    public class YunModelAction
    {
        public static string infotxt;
        /// <summary>
        /// Maps a pool thread's hash code to the number of range items that thread has started; all
        /// access goes through lock(HashCount).
        /// </summary>
        public System.Collections.Hashtable HashCount;
        /// <summary>
        /// The caller sets this before queuing; it is signalled once the count is reached.
        /// </summary>
        public System.Threading.ManualResetEvent eventX;

        private string yf_AppKey;
        private string yf_AppSecret;
        private string yf_AppId;
        private string photoPath;
        private string yf_Url1;
        private string yf_Url2;
        private string yf_Url3;
        private string token;
        private string SiteAndAttendance;
        /// <summary>
        /// Each counted item increments this with Interlocked at its very end; the pass is complete
        /// when it equals iMaxCount.
        /// </summary>
        public int iCount = 0;
        public int iMaxCount = 0;
        public YunModelAction(int MaxCount, string _yf_AppKey, string _yf_AppSecret
            , string _yf_AppId, string _photoPath, string _SiteAndAttendance
            , string _yf_Url1, string _yf_Url2, string _yf_Url3, string _token)
        {
            // MaxCount sizes the table's initial capacity and becomes the completion target.
            HashCount = new Hashtable(MaxCount);
            iMaxCount = MaxCount;
            iCount = 0;
            yf_AppKey = _yf_AppKey;
            yf_AppSecret = _yf_AppSecret;
            yf_AppId = _yf_AppId;
            photoPath = _photoPath;
            SiteAndAttendance = _SiteAndAttendance;
            yf_Url1 = _yf_Url1;
            yf_Url2 = _yf_Url2;
            yf_Url3 = _yf_Url3;
            token = _token;
        }

        /// <summary>
        /// This is the work-item body for one tenant row range. It finishes by sleeping 2 seconds
        /// and bumping the shared counter, except when it returns early (no rows).
        /// </summary>
        public void Beta(object state)
        {

            string date = DateTime.Now.ToString("yyyyMMdd");
            try
            {

                // A state of the wrong type throws here and is logged by the outer catch, after
                // which the sleep and the counter still run. A null state or a null table instead
                // returns and is not counted.
                TaskSomeState myState = (TaskSomeState)state;
                if (myState == null)
                {
                    return;
                }
                if (myState.dt == null)
                {
                    return;
                }

                System.Data.DataTable dt = myState.dt;
                int RowStart = myState.RowStart;
                int RowEnd = myState.RowEnd;
                int GroupOrder = myState.GroupOrder;
                DateTime cur = DateTime.Now;
                try
                {
                    // Pool threads are reused, so one hash-code key can accumulate several items;
                    // for example, a thread that runs three ranges ends with a value of 3.
                    lock (HashCount)
                    {
                        if (!HashCount.ContainsKey(System.Threading.Thread.CurrentThread.GetHashCode()))
                            HashCount.Add(System.Threading.Thread.CurrentThread.GetHashCode(), 0);

                        HashCount[System.Threading.Thread.CurrentThread.GetHashCode()] = ((int)HashCount[System.Threading.Thread.CurrentThread.GetHashCode()]) + 1;
                    }
                }
                catch (Exception)
                {
                    return;
                }

                if (dt != null)
                {
                    string thisdb = "";
                    string thiscode = "";
                    System.Data.DataRow row = null;
                    // GetTaskList clamps RowEnd to Rows.Count - 1, so ranges built by SetTask
                    // always pass this check.
                    if (RowEnd <= dt.Rows.Count)
                    {
                        bool isWorking = false;
                        // The bounds are inclusive; with group 1, RowStart equals RowEnd and the
                        // loop body runs once.
                        for (int t = RowStart; t <= RowEnd; t++)
                        {
                            isWorking = false;
                            row = dt.Rows[t];
                            // DBName selects the database for WOBLL and is the dbLock key; Code
                            // appears only in log messages.
                            thisdb = row["DBName"].ToString().Trim();
                            thiscode = row["Code"].ToString().Trim();

                            try
                            {
                                try
                                {
                                    // A dbLock value of true means the database is free. A
                                    // database seen for the first time is registered as free and
                                    // processed.
                                    if (YunModelLock.dbLock.ContainsKey(thisdb))
                                    {
                                        isWorking = YunModelLock.dbLock[thisdb];
                                    }
                                    else
                                    {
                                        isWorking = true;
                                        YunModelLock.dbLock.Add(thisdb, isWorking);
                                    }

                                }
                                catch (Exception exe1)
                                {
                                    LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动{0}-{1}WO平台接口服务异常，exe1信息如下:{2}", thiscode, thisdb, exe1.Message + exe1.StackTrace), thisdb);
                                }

                                // A database marked false is being handled by another item, so
                                // this row is skipped without logging.
                                if (isWorking)
                                {
                                    // The database is marked busy before any work starts. The
                                    // finally below sets it back to true however the work ends,
                                    // including through the break.
                                    YunModelLock.dbLock[thisdb] = false;
                                    WOBLL bll = new WOBLL(yf_AppKey, yf_AppSecret, yf_AppId, photoPath, SiteAndAttendance, thisdb, token);
                                    try
                                    {
                                        try
                                        {
                                            // CreateHSUpload runs once per database per process.
                                            // The key is added only after it returns, so if it
                                            // throws the key stays absent and it is retried on the
                                            // next pass, while this pass still continues to the
                                            // token check.
                                            if (!YunModelLock.dbHSUploadParaLock.ContainsKey(thisdb))
                                            {
                                                bll.CreateHSUpload(thisdb);
                                                YunModelLock.dbHSUploadParaLock.Add(thisdb, true);
                                            }

                                        }
                                        catch (Exception exe2)
                                        {
                                            LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动{0}-{1}WO平台接口服务异常，exe2信息如下:{2}", thiscode, thisdb, exe2.Message + exe2.StackTrace), thisdb);
                                        }

                                        // The sync steps run only when bll.token is non-empty;
                                        // otherwise the database is released without any work.
                                        if (bll.token != "")
                                        {
                                            // A false result leaves the row loop through break;
                                            // the finally still frees the database.
                                            if (!bll.HSUploadOpen(thisdb))
                                                break;

                                            ///同步部门
                                            bll.PushDevicAdd();
                                            bll.PushDevicUpdate();
                                            bll.PushDevicDelete();

                                            //在线状态只在每分钟的前15秒获取
                                            if (System.DateTime.Now.Second < 15)
                                            {
                                                bll.GetDevicOnline();
                                            }


                                            ///同员工
                                            bll.PushEmpAdd();
                                            bll.PushEmpUpdate();
                                            bll.PushEmpDelete();

                                            // hasSetYFUrl is process-wide, not per database, so
                                            // PushUrl with yf_Url1 goes only to the first database
                                            // that gets here. If PushUrl throws, the flag stays
                                            // false and the next database tries again.
                                            if (!YunModelLock.hasSetYFUrl)
                                            {
                                                bll.PushUrl(1, yf_Url1);
                                                YunModelLock.hasSetYFUrl = true;
                                            }

                                            // Commands are sent last for the database, after all
                                            // the pushes.
                                            bll.SendMacCommand();
                                        }

                                    }
                                    catch (Exception exe3)
                                    {
                                        LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动{0}-{1}WO平台接口服务异常，exe3信息如下:{2}", thiscode, thisdb, exe3.Message + exe3.StackTrace), thisdb);
                                    }
                                    finally
                                    {
                                        YunModelLock.dbLock[thisdb] = true;
                                    }
                                }
                            }
                            catch (Exception err)
                            {
                                LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动{0}-{1}WO平台接口服务异常，信息如下:{2}", thiscode, thisdb, err.Message + err.StackTrace), thisdb);
                            }
                            finally
                            {

                            }
                        }


                    }
                }


            }
            catch (System.Exception error)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动WO平台接口服务异常，信息如下:{0}", error.Message + error.StackTrace));
            }
            finally
            {

            }
            // Every counted item waits two seconds before counting, so a pass ends at least two
            // seconds after the last item's work.
            System.Threading.Thread.Sleep(2000);
            System.Threading.Interlocked.Increment(ref iCount);
            // Only the item that reaches iMaxCount clears YunLock.Processing and releases the
            // caller's wait.
            if (iCount == iMaxCount)
            {
                YunLock.Processing = false;
                eventX.Set();
            }
        }

    }

    //调用线程池 远程开门
    public class YunModelOpenDoorAction
    {
        public static string infotxt;
        public System.Collections.Hashtable HashCount;
        public System.Threading.ManualResetEvent eventX;

        private string yf_AppKey;
        private string yf_AppSecret;
        private string yf_AppId;
        private string photoPath;
        private string yf_Url1;
        private string yf_Url2;
        private string yf_Url3;
        private string token;
        private string SiteAndAttendance;
        public int iCount = 0;
        public int iMaxCount = 0;
        public YunModelOpenDoorAction(int MaxCount, string _yf_AppKey, string _yf_AppSecret
            , string _yf_AppId, string _photoPath, string _SiteAndAttendance
            , string _yf_Url1, string _yf_Url2, string _yf_Url3, string _token)
        {
            HashCount = new Hashtable(MaxCount);
            iMaxCount = MaxCount;
            iCount = 0;
            yf_AppKey = _yf_AppKey;
            yf_AppSecret = _yf_AppSecret;
            yf_AppId = _yf_AppId;
            photoPath = _photoPath;
            SiteAndAttendance = _SiteAndAttendance;
            yf_Url1 = _yf_Url1;
            yf_Url2 = _yf_Url2;
            yf_Url3 = _yf_Url3;
            token = _token;
        }

        /// <summary>
        /// Work item for one range. For each enterprise row it builds a WOBLL and calls GetOpenDoor
        /// when the token is non-empty. Unlike YunModelAction, it does not consult dbLock, and a
        /// failing row is logged while the loop moves on to the next row.
        /// </summary>
        public void Beta(object state)
        {

            string date = DateTime.Now.ToString("yyyyMMdd");
            try
            {

                TaskSomeState myState = (TaskSomeState)state;
                if (myState == null)
                {
                    return;
                }
                if (myState.dt == null)
                {
                    return;
                }

                System.Data.DataTable dt = myState.dt;
                int RowStart = myState.RowStart;
                int RowEnd = myState.RowEnd;
                int GroupOrder = myState.GroupOrder;
                DateTime cur = DateTime.Now;

                // This block has no try of its own. A failure here reaches the outer catch, and
                // then the sleep and counter still run.
                lock (HashCount)
                {
                    if (!HashCount.ContainsKey(System.Threading.Thread.CurrentThread.GetHashCode()))
                        HashCount.Add(System.Threading.Thread.CurrentThread.GetHashCode(), 0);

                    HashCount[System.Threading.Thread.CurrentThread.GetHashCode()] = ((int)HashCount[System.Threading.Thread.CurrentThread.GetHashCode()]) + 1;
                }

                if (dt != null)
                {
                    string thisdb = "";
                    string thiscode = "";
                    System.Data.DataRow row = null;
                    if (RowEnd <= dt.Rows.Count)
                    {
                        for (int t = RowStart; t <= RowEnd; t++)
                        {
                            row = dt.Rows[t];
                            thisdb = row["DBName"].ToString().Trim();
                            thiscode = row["Code"].ToString().Trim();

                            try
                            {

                                WOBLL bll = new WOBLL(yf_AppKey, yf_AppSecret, yf_AppId, photoPath, SiteAndAttendance, thisdb, token);
                                if (bll.token != "")
                                {
                                    bll.GetOpenDoor();
                                }



                            }
                            catch (Exception err)
                            {
                                LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("{1}-{2} 启动WO平台远程开门接口服务异常，信息如下:{0}", err.Message + err.StackTrace, thiscode, thisdb));
                            }
                            finally
                            {

                            }
                        }


                    }
                }


            }
            catch (System.Exception error)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.工作组.ToString(), string.Format("启动WO平台远程开门接口服务异常，信息如下:{0}", error.Message + error.StackTrace));
            }
            finally
            {

            }
            System.Threading.Thread.Sleep(2000);
            System.Threading.Interlocked.Increment(ref iCount);
            // Completion clears YunOpenDoorLock.Processing, which SetOpenTask also clears after
            // its wait.
            if (iCount == iMaxCount)
            {
                YunOpenDoorLock.Processing = false;
                eventX.Set();
            }
        }

    }

    //线程池状态
    public class TaskSomeState
    {
        /// <summary>
        /// Cookie holds the range's Order; 0 marks the leading item, which carries no table.
        /// </summary>
        public int Cookie;
        /// <summary>
        /// The same table instance goes to every item of one pass; the items only read rows from
        /// it.
        /// </summary>
        public System.Data.DataTable dt;
        public System.Data.DataTable dtDept;

        public int RowStart = 0;
        public int RowEnd = 0;
        public int GroupOrder = 0;
        public TaskSomeState(int _Cookie, System.Data.DataTable _dt, int _RowStart, int _RowEnd, int _GroupOrder)
        {
            this.Cookie = _Cookie;
            this.dt = _dt;
            this.RowStart = _RowStart;
            this.RowEnd = _RowEnd;
            this.GroupOrder = _GroupOrder;

        }

        /// <summary>
        /// Leaves dt null, which makes Beta return before counting.
        /// </summary>
        public TaskSomeState(int _Cookie)
        {
            this.Cookie = _Cookie;
        }
    }

    //任务清单
    public class TaskList
    {
        private int _Order = 0;
        private int _RowStart = 0;
        private int _RowEnd = 0;

        /// <summary>
        /// Order counts from 1; RowStart and RowEnd are inclusive row indices into the enterprise
        /// table.
        /// </summary>
        public TaskList(int _Order, int _RowStart, int _RowEnd)
        {
            Order = _Order;
            RowStart = _RowStart;
            RowEnd = _RowEnd;
        }
        /// <summary>
        /// 顺序
        /// </summary>
        public int Order
        {
            get { return _Order; }
            set { _Order = value; }
        }

        /// <summary>
        /// RowStart
        /// </summary>
        public int RowStart
        {
            get { return _RowStart; }
            set { _RowStart = value; }
        }

        /// <summary>
        /// RowEnd
        /// </summary>
        public int RowEnd
        {
            get { return _RowEnd; }
            set { _RowEnd = value; }
        }


    }

}
