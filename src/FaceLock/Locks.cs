/*
 * Keeps a five-minute in-memory list of face-lock devices loaded from the database, records device
 * push messages into a BackMachine table, and calls a device HTTP API to bind locks and manage
 * keys. GetCache looks a serial number up in that list, reloads it through Setcache and records
 * serials via SaveSn; BackMachine uses the cached entry to choose which database gets the row.
 * Each API method follows one pattern: reuse a token cached per serial or fetch one through
 * GetToken, send the request, then hand back the reply's data on success or put an error text into
 * the ref msg argument. Exceptions from those calls are rethrown as TimeoutException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace BLL.FaceLock
{
    public class Locks
    {
        /// <summary>
        /// Cache key shared by Setcache, which stores the device list under it, and GetCache, which
        /// reads it back; both must use the same key or every lookup becomes a reload.
        /// </summary>
        private static string Macdata = "Face_Locks"; //设备缓存

        /// <summary>
        /// Returns the cached device whose machine_sn equals sn, or null. A hit never touches the
        /// database. A miss reloads the list once and searches again, so a device added since the
        /// last load is found without waiting for the cache to lapse.
        /// </summary>
        public static Model.LTPCache GetCache(string sn)
        {

            string site = DAL.cache.GetSiteAndAttendance();
            string DbName = DAL.cache.GetDBName();
          
            List<Model.LTPCache> List = new List<Model.LTPCache>();
            List = (List<Model.LTPCache>)LTP.Common.DataCache.GetCache(Macdata);

            // A null list and an empty list are handled alike: both go to the else branch, which
            // loads the list before searching.
            if (List != null && List.Count > 0)
            {
                // Setcache fills machine_sn through ToString(), so cached entries never hold null
                // here; string.Equals is ordinal and case-sensitive, so "AB1" and "ab1" are
                // different devices.
                var cache = List.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();//为了解决一次性拿出多条重复的问题 用First (ltp5 apmodels_db)
                if (cache != null)
                {
                    return cache;
                }
                else
                {
                    // On a miss in a non-empty list, the list is reloaded and SaveSn runs before
                    // the second search, so the serial goes to Machines_sn whether or not the
                    // reload finds it; the result may still be null.
                    Setcache();
                    SaveSn(sn);
                    List = (List<Model.LTPCache>)LTP.Common.DataCache.GetCache(Macdata);
                    return List.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                }
            }
            else
            {
                List<Model.LTPCache> MList = new List<Model.LTPCache>();

                Setcache();
                object obj;
                obj = LTP.Common.DataCache.GetCache(Macdata);
                MList = (List<Model.LTPCache>)obj;
                // Only a serial still absent after a fresh load is written to Machines_sn here,
                // and the caller gets null, which BackMachine reports as a device that does not
                // exist.
                var cache = MList.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                if (cache != null)
                {
                    return cache;
                }
                else
                {
                    SaveSn(sn);
                    return null;
                }
            }

        }

        /// <summary>
        /// 保存机器SN
        /// </summary>
        /// <param name="sn"></param>
        private static void SaveSn(string sn)
        {
            // Any database error is swallowed, so recording a serial never breaks the lookup that
            // called it.
            try
            {
                // The if-not-exists guard keeps one row per serial, even though GetCache can call
                // this on every miss; a null sn is stored as an empty string.
                string sql = "if not exists(select 8 from dbo.Machines_sn where machine_sn=@sn) INSERT INTO dbo.Machines_sn ( machine_sn )VALUES ( @sn )";
                DBUtility.DbHelperSQL.ExecuteSql(sql, new SqlParameter("@sn", sn ?? ""));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设备信息装载到缓存
        /// </summary>
        public static void Setcache()
        {
            string site = DAL.cache.GetSiteAndAttendance();
            string DbName = DAL.cache.GetDBName();

            // The list is rebuilt from scratch on every call and replaces the cached one only at
            // the end, so an exception while reading rows leaves the cache as it was.
            List<Model.LTPCache> List = new List<Model.LTPCache>();

            string Sql = "";
            string SqlEnterprise = "";

            DataTable enterprise = null;

            // The site mode picks the query. All four queries return the columns the row loop
            // reads (Area, AreaName, devType, devTypeUse, inout, InSchool, machine_sn, PZNO,
            // MachineAlias, Id, FromTable, EnableFk), filling missing ones with constants; modes 3
            // and 4 also return db_name and load the Enterprise table.
            switch (site)
            {
                case "1"://本地
                    Sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,m.inout,0 AS InSchool,m.machine_sn,'' AS QyNO,
                    m.MachineAlias,m.Id,'' AS PZNO,'machines'AS FromTable,0 as EnableFk
                    FROM  machines  AS m  WHERE m.ID>0  and m.Deleted=0   AND m.devType =94  ";
                    break;
                case "2"://独立
                    // Independent mode merges machines rows with wmMjDevice rows. UNION ALL needs
                    // equal column counts and compatible types, which is why MachineNumber is cast
                    // to varchar to match machine_sn; FromTable tells the two sources apart. Only
                    // the machines half filters on devType 94 and Deleted.
                    Sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0 AS inout,0 AS InSchool,m.machine_sn,c.QyNO,
                    m.MachineAlias,m.Id,m.PZNO,'machines'AS FromTable,m.EnableFk
                    FROM  machines  AS m left  JOIN cyQiYu AS c ON m.PZNO=c.QyNO WHERE m.ID>0  and m.Deleted=0   AND m.devType =94 
                    UNION ALL
                    SELECT Area_bh AS Area,DeviceName AS AreaName,devType,'' AS devTypeUse ,
                    0 AS inout,0 AS InSchool,cast(MachineNumber as varchar(50)) AS machine_sn,
                    '' AS QyNO,MachineAlias,ID,'' AS PZNO,'wmMjDevice' AS FromTable,EnableFk
                    FROM wmMjDevice WHERE ID>0 ";
                    break;
                case "3"://单企业
                    // Single-enterprise mode reads devices of every database through the
                    // vv_machines view, leaving out rows whose db_name is the excluded one, and
                    // keeps the view's own inout and InSchool values.
                    Sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,inout,InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable,0 as EnableFk
                    from vv_machines m where [db_name] !='S1000' AND m.devType =94   and m.Deleted=0 ";

                    // Code and DBName pairs; the row loop uses them to attach a CustomCode to each
                    // device and to drop devices whose database has no Enterprise row.
                    SqlEnterprise = "select Code,DBName from dbo.Enterprise";
                    enterprise = DBUtility.DbHelperSQL.Query(SqlEnterprise).Tables[0];
                    break;
                case "4"://集团
                    // Group mode uses the same view as mode 3 but excludes another db_name and
                    // forces inout and InSchool to 0.
                    Sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0  as inout,0  as InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable,0 as EnableFk
                    from vv_machines m where [db_name] !='E1000' AND m.devType=94   and m.Deleted=0 ";
                    SqlEnterprise = "select Code,DBName from dbo.Enterprise";
                    enterprise = DBUtility.DbHelperSQL.Query(SqlEnterprise).Tables[0];
                    break;
                default:
                    break;
            }




            // Tables[0] holds the single result set of the chosen query.
            var macTable = DBUtility.DbHelperSQL.Query(Sql).Tables[0];

            DataRow dr = null;
            DataRow[] drr = null;
            if (macTable.Rows.Count > 0)
            {
                Model.LTPCache model = new Model.LTPCache();
                for (int i = 0; i < macTable.Rows.Count; i++)
                {
                    dr = macTable.Rows[i];
                    model = new Model.LTPCache();
                    model.Area = dr["Area"].ToString();
                    model.AreaName = dr["AreaName"].ToString();
                    // Only local mode treats Area as a department id; int.Parse throws on an empty
                    // or non-numeric Area, and that exception leaves Setcache before the cache is
                    // replaced.
                    if (site.Equals("1"))
                    {
                        model.DeptID = int.Parse(model.Area);
                    }
                    // devType must be numeric text; with every query filtering the machines rows
                    // to 94, that is the value seen for those rows.
                    model.devType = int.Parse(dr["devType"].ToString());
                    model.devTypeUse = dr["devTypeUse"].ToString();
                    // Outside independent mode, a devTypeUse of "5" also copies PZNO into wz.
                    if (!site.Equals("2"))
                    {
                        model.inout = int.Parse(dr["inout"].ToString());
                        if (model.devTypeUse.Equals("5")) { model.wz = dr["PZNO"].ToString(); }
                    }

                    // Kept as text; the local, single-enterprise and group queries always supply
                    // the constant 0, which reads back as "0".
                    model.EnableFk = dr["EnableFk"].ToString();

                    model.inout = int.Parse(dr["inout"].ToString());
                    model.machine_sn = dr["machine_sn"].ToString();
                    model.MachineAlias = dr["MachineAlias"].ToString();
                    model.PZNO = dr["PZNO"].ToString();
                    // DataRow lookup by name falls back to a case-insensitive match, so "ID" finds
                    // the Id column that the queries select.
                    model.ID = int.Parse(dr["ID"].ToString());
                    model.InSchool = int.Parse(dr["InSchool"].ToString());
                    model.FromTable = dr["FromTable"].ToString();
             

                    // In modes 3 and 4 each device takes the database named in its own row; a
                    // device whose db_name has no Enterprise row is skipped by continue, never
                    // enters the cache, and GetCache then treats it as unknown.
                    if (enterprise != null && (site == "4" || site == "3"))
                    {
                        //赋值限定条件
                        model.DBName = dr["db_name"].ToString();
                        // The name is placed inside a DataTable filter expression, e.g. db_name
                        // Tenant01 gives DBName='Tenant01'; the first matching row supplies the
                        // code.
                        drr = enterprise.Select(string.Format("DBName='{0}'", model.DBName));

                        if (drr.Length > 0)
                        {
                            model.CustomCode = drr[0]["Code"].ToString();
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // In modes 1 and 2 every device uses the current database name from
                        // DAL.cache.GetDBName.
                        model.DBName = DbName;
                    }


                    if (!string.IsNullOrEmpty(model.DBName))
                    {
                        // Ready-made prefix for queries that reach into another database, e.g.
                        // Tenant01 gives [Tenant01].dbo.; it stays unset when DBName is empty.
                        model.DBNameStr = string.Format("[{0}].dbo.", model.DBName);
                    }



                    List.Add(model);

                }
            }

            // The new list replaces any earlier one under Macdata, even when no rows matched, with
            // an expiry argument five minutes after now.
            LTP.Common.DataCache.SetCache(Macdata, List, DateTime.Now.AddMinutes(5), TimeSpan.Zero);

        }

        /// <summary>
        /// 获取人脸锁消息类型对应的名称
        /// </summary>
        /// <param name="msgType"></param>
        /// <returns></returns>
        public string msgTypeName(int msgType)
        {
            // Defaults to the number as text, so a type not listed below, such as 42, is named
            // "42".
            string name = msgType.ToString();

            // Maps push-message type codes to fixed display names; a code not listed keeps the
            // numeric default.
            switch (msgType)
            {
                case 1793:
                    name = "NB通用属性信息";
                    break;
                case 1809:
                    name = "开门记录信息";
                    break;
                case 86341:
                    name = "低电量报警信息";
                    break;
                case 1799:
                    name = "唤醒状态信息";
                    break;
                case 34570:
                    name = "添加钥匙响应";
                    break;
                case 34588:
                    name = "删除钥匙响应";
                    break;
                case 34576:
                    name = "启停钥匙响应";
                    break;
                case 34580:
                    name = "设置属性响应";
                    break;
                case 34578:
                    name = "远程执行响应";
                    break;
                case 35088:
                    name = "通用增改钥匙响应";
                    break;
                case 1000:
                    name = "推送包数";
                    break;
                case 34582:
                    name = "批量修改锁租期";
                    break;
            }

            return name;
        }

        /// <summary>
        /// 设备推送信息-数据库备份
        /// </summary>
        /// <param name="mb"></param>
        /// <returns></returns>
        public string BackMachine(Model.FaceLock.MachineBack mb, string JSON)
        {
            // The name becomes @MsyTypeName in the stored row; for unlisted codes it is the code
            // as text.
            string typeName = msgTypeName(mb.msgType);//请求的接收方法名称

            Model.FaceLock.Centent centent = mb.content;

            // Empty means success; otherwise it carries the error text that the caller receives.
            string ermsg = "";

            // Only devices found in the device cache get a row; an unknown deviceCode still ends
            // up in Machines_sn through GetCache.
            Model.LTPCache cache = GetCache(mb.deviceCode);

            if (cache != null)
            {
                try
                {
                    string DbNameStr = cache.DBName;
                    string site = DAL.cache.GetSiteAndAttendance();
                    string Sql = "";

                    // Local mode writes to BackMachine in the current database; other modes
                    // qualify the table with the device's own database, e.g. DBName Tenant01 gives
                    // [Tenant01].dbo.BackMachine.
                    switch (site)
                    {
                        case "1"://本地
                            // The NOT EXISTS check on MsgId and DeviceCode makes a repeated push
                            // of the same message leave a single row.
                            Sql = "if NOT EXISTS (SELECT * FROM BackMachine WHERE MsgId=@MsgId AND DeviceCode=@DeviceCode) \r\nINSERT INTO BackMachine(MsyTypeID,MsyTypeName,DeviceCode,CreateTime,Content,MsgId) VALUES(@MsyTypeID,@MsyTypeName,@DeviceCode,@CreateTime,@Content,@MsgId)";
                            break;
                        default:
                            Sql = "if NOT EXISTS (SELECT * FROM [{0}].dbo.BackMachine WHERE MsgId=@MsgId AND DeviceCode=@DeviceCode) \r\nINSERT INTO [{0}].dbo.BackMachine(MsyTypeID,MsyTypeName,DeviceCode,CreateTime,Content,MsgId) VALUES(@MsyTypeID,@MsyTypeName,@DeviceCode,@CreateTime,@Content,@MsgId)";
                            Sql = string.Format(Sql, DbNameStr);
                            break;
                    }

                    // CreateTime is stored as text via Convert.ToString, Content holds the whole
                    // raw JSON body passed in, and a null msgid is sent as DBNull.
                    SqlParameter[] parameters =
                    {
                        new SqlParameter("@MsyTypeID", mb.msgType),
                        new SqlParameter("@MsyTypeName", typeName ?? ""),
                        new SqlParameter("@DeviceCode", mb.deviceCode),
                        new SqlParameter("@CreateTime", Convert.ToString(mb.createTime)),
                        new SqlParameter("@Content", JSON ?? ""),
                        new SqlParameter("@MsgId", (object)mb.msgid ?? DBNull.Value)
                    };

                    DBUtility.DbHelperSQL.ExecuteSql(Sql, parameters);

                }
                catch (Exception er)
                {
                    // Database errors are logged and returned as text rather than thrown, unlike
                    // the HTTP methods below.
                    ermsg = er.Message;
                    LogManage.WriteLog11("人脸锁-设备推送信息", er.Message);
                }


       
            }
            else
            {
                ermsg = "设备不存在";
                LogManage.WriteLog11("人脸锁-设备推送信息", "设备：" + mb.deviceCode + "不存在");
            }


            return ermsg;
        }


        /// <summary>
        /// 时间戳转换
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        private DateTime GetDateTime(int timeStamp)
        {

            // Turns Unix seconds into local time: the epoch is shifted into local time, then the
            // seconds are added as ticks at 10,000,000 per second, e.g. 60 gives the epoch plus
            // one minute. Casting to long before multiplying keeps any int timestamp from
            // overflowing.
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            long lTime = ((long)timeStamp * 10000000);
            TimeSpan toNow = new TimeSpan(lTime);

            DateTime dtResult = dtStart.Add(toNow);

            if (string.IsNullOrEmpty(dtResult.ToString()))
            {
                dtResult = DateTime.Now;
            }

            return dtResult;



        }


        /// <summary>
        /// 绑定锁
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="deptid"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.BindLock BindLock(string sn, string ip, string deptid, string BASICTOKEN, ref string msg)
        {
            try
            {


                string ermsg = "";
                string Token = "";

                Model.FaceLock.BindLock res = new Model.FaceLock.BindLock();

                // The token is cached per device serial, so each device keeps its own token and
                // later calls for the same serial skip the token request.
                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    // GetToken fills Token and also stores it under the same key, with the
                    // lifetime the server reports.
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {

                    Token = redata.ToString();
                }
                // The cache holds the bare token; the Bearer scheme is added for each request,
                // e.g. abc becomes "Bearer abc".
                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.BindLock(ip, sn);

                //传递参数
                string postdata = "{\"deptId\":\"" + deptid + "\"}";

                // Sends the hand-built body {"deptId":"..."} with PUT, deptid inserted as it is,
                // e.g. 12 gives {"deptId":"12"}.
                string ret = DBUtility.Util.HttpRequest(url, postdata, "PUT", Token);

                //转换为中间类
                Model.FaceLock.BindLock re = JsonConvert.DeserializeObject<Model.FaceLock.BindLock>(ret);
                // On success the parsed reply is returned as it is; on failure the caller gets the
                // empty BindLock made earlier, and msg falls back to the reply code plus an
                // unknown-error note when the reply has no message.
                if (re.result)
                {
                    return re;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                // Any failure, including a token error or a reply that does not parse, reaches the
                // caller as a TimeoutException carrying the original message, with msg set before
                // it is thrown.
                msg = te.Message;
                throw new TimeoutException(string.Format("绑定锁异常：{0}", te.Message));
            }



        }

        /// <summary>
        /// 钥匙注册
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData RegKey(string sn, string ip, Model.FaceLock.RegBody body, string BASICTOKEN, ref string msg)
        {

            // Same token and reply handling as BindLock; the body is serialized with Json.NET and
            // POSTed to the keys URL, and on success only the reply's data part is returned.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.Keys(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                // re.data is returned as parsed; the failure path returns the empty RegData
                // instead, so callers tell the cases apart by msg.
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("注册锁异常：{0}", te.Message));
            }



        }

        /// <summary>
        /// 钥匙信息更新
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData UpdKey(string sn, string ip, Model.FaceLock.UpdBody body, string BASICTOKEN, ref string msg)
        {

            // Same URL as RegKey; only the PUT verb and the body type differ.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;
                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.Keys(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "PUT", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("更新锁异常：{0}", te.Message));
            }

        }


        /// <summary>
        /// 更新钥匙租期
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData UpdZq(string sn, string ip, Model.FaceLock.UpdZqBody body, string BASICTOKEN, ref string msg)
        {

            // POSTs the serialized body to the UpdZq URL and shares the token and reply handling
            // of the methods above.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;
                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.UpdZq(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("更新租期异常：{0}", te.Message));
            }

        }
        /// <summary>
        /// 删除钥匙
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData DelKey(string sn, string ip, Model.FaceLock.Delquery body, string BASICTOKEN, ref string msg)
        {

            // DELETE carries no body, so the key filter is sent in the query string, built from
            // the body's public properties by reflection.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;



                string url = Model.FaceLock.Url.Keys(ip, sn) + "?";

                var bodyType = body.GetType();

                System.Reflection.PropertyInfo[] properties = bodyType.GetProperties();

                foreach (System.Reflection.PropertyInfo pi in properties)
                {
                    // A property is added only when its text is neither empty nor "0", so zero
                    // numbers and empty strings count as not set, e.g. A=7 and B=0 give ?A=7&. A
                    // property whose value is null throws on ToString and lands in the catch
                    // below.
                    if (!string.IsNullOrEmpty(pi.GetValue(body).ToString()) && pi.GetValue(body).ToString() != "0")
                    {
                        url += pi.Name + "=" + pi.GetValue(body) + "&";
                    }
                }

                // Drops the trailing "&", e.g. ?A=7& becomes ?A=7.
                url = url.Remove(url.LastIndexOf("&"), 1);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, "", "DELETE", Token, "", null);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                // The reply is handled as in RegKey: data on success, otherwise the empty RegData
                // with msg set.
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("删除钥匙异常：{0}", te.Message));
            }

        }

        /// <summary>
        /// 远程开锁
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData RemUnLock(string sn, string ip, Model.FaceLock.RemUnLockBody body, string BASICTOKEN, ref string msg)
        {

            // POSTs the serialized body to the RemUnLock URL; token and reply handling match the
            // methods above.
            try
            {

                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.RemUnLock(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("更新锁异常：{0}", te.Message));
            }



        }
        /// <summary>
        /// 钥匙启停
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData StartStop(string sn, string ip, Model.FaceLock.StartStopBody body, string BASICTOKEN, ref string msg)
        {

            // POSTs the serialized body to the StartStop URL; token and reply handling match the
            // methods above.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.StartStop(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("启停钥匙异常：{0}", te.Message));
            }

        }

        /// <summary>
        /// 属性设置
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.RegData Attribute(string sn, string ip, Model.FaceLock.Attribute body, string BASICTOKEN, ref string msg)
        {

            // POSTs the serialized attribute body to the Attribute URL; token and reply handling
            // match the methods above.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.RegData res = new Model.FaceLock.RegData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.Attribute(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.RegRoot re = JsonConvert.DeserializeObject<Model.FaceLock.RegRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("属性设置异常：{0}", te.Message));
            }



        }


        /// <summary>
        /// 获取动态密码
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="ip"></param>
        /// <param name="body"></param>
        /// <param name="BASICTOKEN"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Model.FaceLock.QdsData QdsPassword(string sn, string ip, Model.FaceLock.QdsPassword body, string BASICTOKEN, ref string msg)
        {

            // Same flow as the key methods, but the reply is parsed as QdsRoot and its QdsData
            // part is returned, or an empty QdsData on failure.
            try
            {
                string ermsg = "";
                string Token = "";

                Model.FaceLock.QdsData res = new Model.FaceLock.QdsData();

                string FaceLockTokenCache = "FaceLock_Token_" + sn;

                var redata = LTP.Common.DataCache.GetCache(FaceLockTokenCache);

                if (redata == null)
                {
                    GetToken(FaceLockTokenCache, ip, BASICTOKEN, ref ermsg, ref Token);

                    if (!string.IsNullOrWhiteSpace(ermsg))
                    {
                        msg = ermsg;
                        return res;
                    }
                }
                else
                {
                    Token = redata.ToString();
                }

                Token = "Bearer " + Token;

                string url = Model.FaceLock.Url.GetdyPassWord(ip, sn);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, JsonConvert.SerializeObject(body), "POST", Token);

                //转换为中间类   
                Model.FaceLock.QdsRoot re = JsonConvert.DeserializeObject<Model.FaceLock.QdsRoot>(ret);
                if (re.result)
                {
                    return re.data;
                }
                else
                {
                    msg = re.msg;

                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = re.code + ":未知错误 需联系设备端";
                    }

                    return res;

                }
            }
            catch (Exception te)
            {
                msg = te.Message;
                throw new TimeoutException(string.Format("获取动态密码异常：{0}", te.Message));
            }



        }

        /// <summary>
        /// 获取Token
        /// </summary>
        /// <param name="CacheKey">缓存名</param>
        public static void GetToken(string CacheKey, string ip, string BASICTOKEN, ref string ermsg, ref string Token)
        {

            try
            {
                // The token request uses BASICTOKEN as its credential and an empty POST body.
                string url = Model.FaceLock.Url.GetToken(ip);

                //传递参数
                string ret = DBUtility.Util.HttpRequest(url, "", "POST", BASICTOKEN, "", null);

                //转换为中间类
                Model.FaceLock.GetToken re = JsonConvert.DeserializeObject<Model.FaceLock.GetToken>(ret);

                Token = re.access_token;

                // Stores the bare token under CacheKey with an expiry expires_in seconds from now,
                // e.g. 7200 keeps it for two hours; the API methods read it back until then.
                LTP.Common.DataCache.SetCache(CacheKey, Token, DateTime.Now.AddSeconds(re.expires_in), TimeSpan.Zero);
            }
            catch (Exception er)
            {
                // ermsg is set and a TimeoutException naming the cache key is thrown; in the API
                // methods above that exception is caught and wrapped in another TimeoutException.
                ermsg = er.Message;
                throw new TimeoutException(string.Format("获取{0}token异常：{1}", CacheKey, ermsg));
            }

        }





    }


}
