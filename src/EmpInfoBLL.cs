/*
 * Keeps per-database in-memory maps between attendance numbers (Kaoqinhao) and EmpId, and looks up
 * employees by card number, attendance number or ID number. It can also create an employee from an
 * ID-card event. GetDBEmpList loads only EmpInfo rows newer than the highest UpdateTime already
 * seen for that database, which AddUpdateTime tracks in dicUpdateTime. It merges those rows into
 * dicEmpList and dicEmpListEmpID, and GetEmpID then reads dicEmpList under the same lock. All
 * shared state is held in static dictionaries keyed by LTPCache.DBName, so one process can serve
 * several databases.
 */
using DBUtility;
using LTP.Common;
using Model;
using static Model.AccessLog;
using Model.ObmebexCy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BLL
{
    /// <summary>
    /// Process-wide lock object and busy flag shared by GetDBEmpList and GetEmpID. A GetDBEmpList
    /// call that finds Processing already true returns at once rather than waiting for the running
    /// refresh.
    /// </summary>
    public static class EmpInfoLoack
    {
        /// <summary>
        /// 执行时间锁定
        /// </summary>
        public static object objLock = new object();

        /// <summary>
        /// 正在执行中
        /// </summary>
        public static bool Processing = false;
    }

    public static class EmpInfo
    {
        /// <summary>
        /// Per database, true while GetDBEmpList is merging rows for it. It is set back to false
        /// after each pass, whether or not the query failed.
        /// </summary>
        public static Dictionary<string, bool> dicLoack = new Dictionary<string, bool>() { };

        /// <summary>
        /// Highest UpdateTime loaded per database. GetDBEmpList asks only for rows strictly newer
        /// than this value.
        /// </summary>
        public static Dictionary<string, DateTime> dicUpdateTime = new Dictionary<string, DateTime>() { };

        /// <summary>
        /// Per database, attendance number to EmpId. GetEmpID reads this map.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> dicEmpList = new Dictionary<string, Dictionary<string, int>>() { };

        /// <summary>
        /// Per database, the reverse map from EmpId to its current attendance number. GetDBEmpList
        /// uses it to find and drop an employee's previous number when the number changes.
        /// </summary>
        public static Dictionary<string, Dictionary<int, string>> dicEmpListEmpID = new Dictionary<string, Dictionary<int, string>>() { };

        /// <summary>
        /// Inserts an employee from ID-card data only when no row with Status=1 has the same ID
        /// number. The ID number fills Gonghao, Kaoqinhao and Shenfenzheng, the address fills both
        /// address columns, and the entry date is today. The photo is stored only when a row was
        /// actually inserted.
        /// </summary>
        public static void AddEmpByRZ(EventInfo_IDCardFace cardInfo, string base64Photo, LTPCache mac)
        {
            try
            {
                // SELECT SCOPE_IDENTITY() sits inside the BEGIN..END block. When the person
                // already exists, the batch therefore produces no identity value.
                string sqlstr = string.Format(@" IF NOT EXISTS(SELECT 8 FROM {0}EmpInfo WHERE  Shenfenzheng=@idNumber and Status=1 )
 BEGIN
 INSERT INTO {0}EmpInfo (DeptID, Gonghao, Kaoqinhao, Name, Zhicheng,
 PostID, Gangwei, GWID, Shenfenzheng,
  Xingbie,  Mingzu,   RuzhiRq, LiZhiRq, 
JiatingDz, XianZhuDz, IsBlack, Status, Memo,
 AttCount, JobStatus, UpdateTime,  OAUpdateTime)
 SELECT 0,@idNumber AS  Gonghao, @idNumber AS  Kaoqinhao, @name AS  Name,'无' AS  Zhicheng,
 2 AS PostID,'无' AS  Gangwei,0 as GWID, @idNumber AS  Shenfenzheng,
  @sex AS  Xingbie,  @nation AS  Mingzu,  CONVERT(VARCHAR(10),GETDATE(),120 ) as RuzhiRq,'' as LiZhiRq, 
@address AS  JiatingDz, @address AS  XianZhuDz, 0 as IsBlack,1 as Status,'人证比对录入' Memo,
 0 AS AttCount,'' as JobStatus,GETDATE() as UpdateTime,GETDATE() as   OAUpdateTime ;
select SCOPE_IDENTITY()
 END", mac.DBNameStr);

                SqlParameter[] parameters ={
                    new SqlParameter("@idNumber", SqlDbType.VarChar),
                    new SqlParameter("@name", SqlDbType.VarChar),
                    new SqlParameter("@sex", SqlDbType.VarChar),
                    new SqlParameter("@nation", SqlDbType.VarChar),
                    new SqlParameter("@address", SqlDbType.VarChar)
                    };
                // Null card fields are sent as empty strings, so every parameter has a value.
                parameters[0].Value = cardInfo.idNumber ?? "";
                parameters[1].Value = cardInfo.name ?? "";
                parameters[2].Value = cardInfo.sex ?? "";
                parameters[3].Value = cardInfo.nation ?? "";
                parameters[4].Value = cardInfo.address ?? "";

                int _EmpId = 0;
                var newId = DbHelperSQL.GetSingle(sqlstr, parameters);
                // A null result is taken to mean no row was inserted, and nothing else happens.
                if (newId == null)
                {
                    _EmpId = 0;
                }
                else
                {
                    // SCOPE_IDENTITY yields a numeric value. It is converted here to the new
                    // EmpId, which the photo is then attached to.
                    _EmpId = Convert.ToInt32(newId);

                    LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("人证比对人员自动新增：{0}-{1}", cardInfo.idNumber, cardInfo.name), mac.DBName);
                    new RsEmpPhoto().AddPhoto(_EmpId, base64Photo, mac.CustomCode);

                    LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("人证比对人员自动新增照片添加：{0}-{1},且进行照片新增", cardInfo.idNumber, cardInfo.name), mac.DBName);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the photo step, is only logged with the ID
                // number and name. The caller receives no signal of it.
                LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("人证比对人员自动新增异常：{0}-{1}，异常信息如下:{2}", cardInfo.idNumber, cardInfo.name, ex.Message), mac.DBName);
            }
        }

        /// <summary>
        /// Computed once by DAL.cache.GetSiteAndAttendance when the class's static fields are
        /// initialised.
        /// </summary>
        public static string SiteAndAttendance = DAL.cache.GetSiteAndAttendance();

        /// <summary>
        /// 获取人员ID
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Kaoqinhao"></param>
        ///<returns></returns>
        public static int GetEmpID(LTPCache _mac, string Kaoqinhao)
        {
            try
            {
                // Returns -1 when this database has not been loaded yet or the number is unknown.
                // The result reflects only the last completed GetDBEmpList pass, not the live
                // table: the maps are read under the lock that GetDBEmpList holds while it writes them.
                lock (EmpInfoLoack.objLock)
                {
                    // A missing key means GetDBEmpList has not yet stored any rows for this
                    // database.
                    if (EmpInfo.dicEmpList.ContainsKey(_mac.DBName))
                    {
                        Dictionary<string, int> dicEmpListOne = EmpInfo.dicEmpList[_mac.DBName];
                        if (dicEmpListOne.ContainsKey(Kaoqinhao))
                            return dicEmpListOne[Kaoqinhao];
                    }
                }
                return -1;
            }
            catch (Exception ex)
            {
                // An exception also yields -1, the same value as an unknown number.
                return -1;
            }
        }

        /// <summary>
        /// 添加人员最大更新时间
        /// </summary>
        /// <param name="UpdateTime"></param>        
        public static void AddUpdateTime(LTPCache _mac, DateTime UpdateTime)
        {
            // Keeps only the largest time per database, so an older value never moves the
            // watermark back. The first call for a database stores its value as is.
            if (EmpInfo.dicUpdateTime.ContainsKey(_mac.DBName))
            {
                if (EmpInfo.dicUpdateTime[_mac.DBName] < UpdateTime)
                {
                    EmpInfo.dicUpdateTime[_mac.DBName] = UpdateTime;
                }
            }
            else
            {
                EmpInfo.dicUpdateTime.Add(_mac.DBName, UpdateTime);
            }
        }

        /// <summary>
        /// 获取数据库人员考勤号ID字典
        /// </summary>
        /// <returns></returns>
        public static void GetDBEmpList(LTPCache _mac)
        {
            // A call that sees Processing already true skips the refresh entirely. Otherwise it
            // waits here for the lock.
            if (!EmpInfoLoack.Processing)
            {
                lock (EmpInfoLoack.objLock)
                {
                    // Stays true until the end of this pass, where either the normal path or the
                    // catch block resets it.
                    EmpInfoLoack.Processing = true;

                    try
                    {
                        bool refreshing = false;

                        // On the first call for a database, its refreshing flag is registered as
                        // false.
                        if (EmpInfo.dicLoack.ContainsKey(_mac.DBName))
                        {
                            refreshing = EmpInfo.dicLoack[_mac.DBName];
                        }
                        else
                        {
                            refreshing = false;
                            EmpInfo.dicLoack.Add(_mac.DBName, refreshing);
                        }

                        // Per-database guard. The merge below runs only when this database is not
                        // already marked as refreshing.
                        if (!EmpInfo.dicLoack[_mac.DBName])
                        {
                            EmpInfo.dicLoack[_mac.DBName] = true;
                            try
                            {
                                // Watermark used before anything has been loaded for this
                                // database, so the first pass reads every row updated after
                                // 2000-01-01.
                                DateTime LastTime = new DateTime(2000, 1, 1);
                                if (EmpInfo.dicUpdateTime.ContainsKey(_mac.DBName))
                                    LastTime = EmpInfo.dicUpdateTime[_mac.DBName];

                                // Rows come back in ascending UpdateTime order, so the last row
                                // holds the newest time. An empty DBName leaves the table
                                // unqualified; DBName "Att" gives [Att].dbo.EmpInfo. UpdateTime is
                                // returned with CONVERT style 120, which has no milliseconds.
                                string strCmd = string.Format(@"SELECT EmpId,Name,Kaoqinhao,CONVERT(VARCHAR(20),UpdateTime,120) AS UpdateTime FROM {1}dbo.EmpInfo WHERE EmpId>0 and UpdateTime>'{0}' order by UpdateTime ", LastTime.ToString("yyyy-MM-dd HH:mm:ss:fff"), _mac.DBName.ToString() == "" ? "" : "[" + _mac.DBName + "].");
                                DataTable dt = DbHelperSQL.Query(strCmd).Tables[0];
                                if (dt.Rows.Count > 0)
                                {
                                    // The new watermark is the last row's time, truncated to whole
                                    // seconds. Rows from that same second may be read again on the
                                    // next pass; re-merging them gives the same map entries.
                                    LastTime = DateTime.Parse(dt.Rows[dt.Rows.Count - 1]["UpdateTime"].ToString());
                                    AddUpdateTime(_mac, LastTime);

                                    int _empId = 0;
                                    string _Kaoqinhao = "";
                                    string _OldKaoqinhao = "";
                                    // Existing per-database maps are updated in place, under
                                    // EmpInfoLoack.objLock, which GetEmpID also takes, so readers
                                    // never see a partial update.
                                    Dictionary<string, int> dicEmpListOne = new Dictionary<string, int>();
                                    Dictionary<int, string> dicEmpListEmpIDOne = new Dictionary<int, string>();

                                    // Existing maps for the database are reused, so this pass
                                    // merges into what earlier passes loaded instead of rebuilding
                                    // it.
                                    if (EmpInfo.dicEmpList.ContainsKey(_mac.DBName))
                                        dicEmpListOne = EmpInfo.dicEmpList[_mac.DBName];
                                    if (EmpInfo.dicEmpListEmpID.ContainsKey(_mac.DBName))
                                        dicEmpListEmpIDOne = EmpInfo.dicEmpListEmpID[_mac.DBName];

                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        _empId = int.Parse(dt.Rows[i]["EmpId"].ToString());
                                        _Kaoqinhao = dt.Rows[i]["Kaoqinhao"].ToString();
                                        _OldKaoqinhao = "";
                                        // Worked example: the maps hold "A01"→7 and 7→"A01", and a
                                        // row arrives for EmpId 7 with "B02". The old number is
                                        // "A01", so "A01" is removed, "B02"→7 is added, and the
                                        // reverse entry becomes 7→"B02".
                                        if (dicEmpListEmpIDOne.ContainsKey(_empId))
                                            _OldKaoqinhao = dicEmpListEmpIDOne[_empId];

                                        // When an employee's attendance number changes, the old
                                        // key is removed first while it still maps to this EmpId.
                                        // This keeps dicEmpList and dicEmpListEmpID mirrors of each
                                        // other, so an old number no longer resolves to this EmpId.
                                        if (_Kaoqinhao != _OldKaoqinhao && dicEmpListOne.ContainsKey(_OldKaoqinhao) && dicEmpListOne[_OldKaoqinhao] == _empId)
                                        {
                                            // If "A01" had meanwhile been given to EmpId 9, the
                                            // equality test fails and 9's entry is kept.
                                            dicEmpListOne.Remove(_OldKaoqinhao);
                                        }

                                        // Add or overwrite. Because rows arrive in UpdateTime
                                        // order, a number held by two employees ends up pointing
                                        // to the more recently updated one.
                                        if (!dicEmpListOne.ContainsKey(_Kaoqinhao))
                                        {
                                            dicEmpListOne.Add(_Kaoqinhao, _empId);
                                        }
                                        else
                                        {
                                            dicEmpListOne[_Kaoqinhao] = _empId;
                                        }


                                        if (dicEmpListEmpIDOne.ContainsKey(_empId))
                                        {
                                            dicEmpListEmpIDOne[_empId] = _Kaoqinhao;
                                        }
                                        else
                                        {
                                            dicEmpListEmpIDOne.Add(_empId, _Kaoqinhao);
                                        }
                                    }

                                    // Stores the maps for a database seen for the first time. For
                                    // an existing database the same instances are written back.
                                    if (EmpInfo.dicEmpList.ContainsKey(_mac.DBName))
                                    {
                                        EmpInfo.dicEmpList[_mac.DBName] = dicEmpListOne;
                                    }
                                    else
                                    {
                                        EmpInfo.dicEmpList.Add(_mac.DBName, dicEmpListOne);
                                    }

                                    if (EmpInfo.dicEmpListEmpID.ContainsKey(_mac.DBName))
                                    {
                                        EmpInfo.dicEmpListEmpID[_mac.DBName] = dicEmpListEmpIDOne;
                                    }
                                    else
                                    {
                                        EmpInfo.dicEmpListEmpID.Add(_mac.DBName, dicEmpListEmpIDOne);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Query or parse errors are logged with the database and machine
                                // serial. The maps keep any entries merged before the error.
                                LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("获取数据库-{0}-{1}人员ID考勤号数据字典异常，异常信息如下:{2}", _mac.DBName, _mac.machine_sn, ex.Message));
                            }
                            finally
                            {
                            }
                            // Reset outside the try, so a failed pass does not leave the database
                            // marked as refreshing, which would block every later call.
                            EmpInfo.dicLoack[_mac.DBName] = false;
                        }

                        EmpInfoLoack.Processing = false;
                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("获取数据库-{0}-{1}人员ID考勤号数据字典异常，异常信息如下:{2}", _mac.DBName, _mac.machine_sn, ex.Message));
                        // Also clears the busy flag when a failure happens outside the inner try,
                        // so later refreshes are not skipped for good.
                        EmpInfoLoack.Processing = false;
                    }
                }
            }
        }

        /// <summary>
        /// 通过卡号获取人员ID
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="EmpID"></param>
        public static void GetEmpByCardNum(LTPCache _mac, string cardnumber, ref string EmpID, ref string Kaoqinhao, ref string Gonghao, ref string Shenfenzheng, ref string Name, ref bool FK)
        {
            // A card matches when it is equal as stored, or when both sides agree after
            // left-padding and keeping the right 10 characters. For example, stored "1234567"
            // becomes "0001234567", and input "1234567" becomes the same. Rows qualify when
            // Status=1 and FK=0, or when FK=1, M15 equals the literal shown, and the current
            // minute falls between M6+' '+M7 and M8+' '+M9, compared as text.
            string strCmd = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  (cardnumber=@cardnumber or RIGHT('0000000'+cardnumber,10)=RIGHT('000'+@cardnumber,10))  AND ((Status=1 AND FK=0) OR (FK=1  AND M15='同意'  AND (M6+' '+M7)<='{1}'  AND '{1}'<=(M8+' '+M9)))  ", _mac.DBName.ToString() == "" ? "" : "[" + _mac.DBName + "].", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

            SqlParameter[] parameters ={
					new SqlParameter("@cardnumber", SqlDbType.VarChar,200)           
					};
            parameters[0].Value = cardnumber;

            DataTable dt = DbHelperSQL.Query(strCmd, parameters).Tables[0];

            // Outputs are set only when exactly one row matches. With no match or several matches,
            // every ref value keeps what the caller passed in.
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                // FK comes back as text and is parsed; a text other than a boolean such as True or
                // False makes bool.Parse throw.
                FK = bool.Parse(dt.Rows[0]["FK"].ToString());
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Kaoqinhao = dt.Rows[0]["Kaoqinhao"].ToString();
                Shenfenzheng = dt.Rows[0]["Shenfenzheng"].ToString();
            }
        }

        /// <summary>
        /// 通过卡号获取人员ID有缓存
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="cardnumber"></param>
        /// <param name="EmpID"></param>
        public static void GetEmpByCardNumCache(LTPCache _mac, string cardnumber, ref string EmpID)
        {
            // The key combines card number and database, so the same card is cached separately per
            // database.
            string cacheKey = string.Format("GetEmpByCardNumCache_{0}_{1}", cardnumber, _mac.DBName);//key值
            try
            {
                object colValue = DataCache.GetCache(cacheKey);
                if (colValue == null)
                {
                    string Kaoqinhao = ""; string Gonghao = ""; string Shenfenzheng = ""; string Name = ""; bool FK = false;
                    GetEmpByCardNum(_mac, cardnumber, ref EmpID, ref Kaoqinhao, ref Gonghao, ref Shenfenzheng, ref Name, ref FK);
                    // Whatever EmpID holds after the lookup is cached for 20 minutes, including
                    // the caller's initial value when no unique row matched. That value is then
                    // returned on repeat calls until the entry expires.
                    DataCache.SetCache(cacheKey, EmpID, DateTime.Now.AddMinutes(20), TimeSpan.Zero);
                }
                else
                {
                    // Only EmpID is cached; the other employee fields are not returned on this
                    // path.
                    EmpID = (string)colValue;
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("通过卡号{0}获取人员ID异常，异常信息如下:{1}", cardnumber, ex.Message), _mac.DBName);
            }
        }

        /// <summary>
        /// 通过考勤号获取人员ID有缓存
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="EmpID"></param>
        public static void GetEmpByKaoqinhaoCache(LTPCache _mac, string Kaoqinhao, ref string EmpID)
        {
            // Same caching scheme as GetEmpByCardNumCache, keyed by attendance number and
            // database.
            string cacheKey = string.Format("GetEmpByKaoqinhaoCache_{0}_{1}", Kaoqinhao, _mac.DBName);//key值
            try
            {
                object colValue = DataCache.GetCache(cacheKey);
                if (colValue == null)
                {
                    string Gonghao = ""; string Shenfenzheng = ""; string Name = ""; bool FK = false;
                    GetEmpByKaoqinhao(_mac, Kaoqinhao, ref EmpID, ref Gonghao, ref Shenfenzheng, ref Name, ref FK);
                    // An unresolved lookup is also cached for 20 minutes, as the caller's original
                    // EmpID value.
                    DataCache.SetCache(cacheKey, EmpID, DateTime.Now.AddMinutes(20), TimeSpan.Zero);
                }
                else
                {
                    EmpID = (string)colValue;
                }
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(AllLogType.Jh.ToString(), string.Format("通过考勤号{0}获取人员ID异常，异常信息如下:{1}", Kaoqinhao, ex.Message), _mac.DBName);
            }
        }


        /// <summary>
        /// 通过考勤号获取人员ID
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="EmpID"></param>
        public static void GetEmpByKaoqinhao(LTPCache _mac, string Kaoqinhao, ref string EmpID, ref string Gonghao, ref string Shenfenzheng, ref string Name, ref bool FK)
        {
            // Uses the same eligibility filter as the card lookup, but matches Kaoqinhao exactly.
            // The attendance number is an input here, so it is not among the ref outputs.
            string strCmd = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  Kaoqinhao=@Kaoqinhao  AND ((Status=1 AND FK=0) OR (FK=1 AND M15='同意'  AND (M6+' '+M7)<='{1}'  AND '{1}'<=(M8+' '+M9)))  ", _mac.DBName.ToString() == "" ? "" : "[" + _mac.DBName + "].", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

            SqlParameter[] parameters ={
					new SqlParameter("@Kaoqinhao", SqlDbType.VarChar,32)
					};
            parameters[0].Value = Kaoqinhao;

            DataTable dt = DbHelperSQL.Query(strCmd, parameters).Tables[0];

            // As with the card lookup, outputs change only on a single matching row.
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                FK = bool.Parse(dt.Rows[0]["FK"].ToString());
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Shenfenzheng = dt.Rows[0]["Shenfenzheng"].ToString();
            }
        }

        /// <summary>
        /// 通过身份证获取人员ID
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Shenfenzheng"></param>
        /// <param name="EmpID"></param>
        public static void GetEmpByShenfenzheng(LTPCache _mac, string Shenfenzheng, ref string EmpID, ref string Gonghao, ref string Kaoqinhao, ref string Name, ref bool FK)
        {
            // Matches the ID number exactly, with the same Status/FK eligibility and time window
            // as the other lookups.
            string strCmd = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  Shenfenzheng=@Shenfenzheng  AND ((Status=1 AND FK=0) OR (FK=1 AND M15='同意' AND (M6+' '+M7)<='{1}'  AND '{1}'<=(M8+' '+M9)))  ", _mac.DBName.ToString() == "" ? "" : "[" + _mac.DBName + "].", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

            SqlParameter[] parameters ={
					new SqlParameter("@Shenfenzheng", SqlDbType.VarChar,32)
					};
            parameters[0].Value = Shenfenzheng;

            DataTable dt = DbHelperSQL.Query(strCmd, parameters).Tables[0];

            // Zero or several matching rows leave all ref values unchanged. Several can match when
            // more than one eligible row shares an ID number.
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                FK = bool.Parse(dt.Rows[0]["FK"].ToString());
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Kaoqinhao = dt.Rows[0]["Kaoqinhao"].ToString();
            }
        }
    }
}
