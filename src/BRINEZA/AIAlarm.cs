/*
 * Creates device records for the channels of an AI camera box, keeps device data in
 * `LTP.Common.DataCache`, and stores the alarm events those boxes send. `Add` calls `GenMac` to
 * find or create the channel's `Machines` row, saves up to two base64 snapshots to disk and writes
 * the alarm through `DAL.YSAI.AIAlarm`. `GetCache` and `Setcache` share one cached list under the
 * `Macdata` key, which `Setcache` rebuilds from the database and `GetCache` searches by serial.
 * Serials still missing after a rebuild are recorded in `Machines_sn` by `SaveSn`. The site mode
 * string from `DAL.cache.GetSiteAndAttendance` picks the queries, the database name and customer
 * code on each record, and the picture folder.
 */
using DAL.YSAI;
using Model;
using Model.YSAI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static Model.YSAI.ClassItemEventRptInfo;

namespace BLL.BRINEZA
{
    /// <summary>
    /// Every member is static, so the only state shared between calls is the cache entries and the
    /// database.
    /// </summary>
    public class AIAlarm
    {

        /// <summary>
        /// Cache key of the device list that `Setcache` writes and `GetCache` reads; both must use
        /// this same key.
        /// </summary>
        private static string Macdata = "AI.YS";

        /// <summary>
        /// Returns the channel record for one channel of box `macZJ`, inserting a `Machines` row
        /// for it first when no live row exists. A cache hit returns the stored object with no
        /// database access. If the select finds no row, an empty `LTPCache` with default fields is
        /// still cached and returned.
        /// </summary>
        public static Model.LTPCache GenMac(Model.LTPCache macZJ, string channelID, string channelName, string ip)
        {
            string siteAndAttendance = DAL.cache.GetSiteAndAttendance();
            Model.LTPCache sysmac = new Model.LTPCache();
            // The channel serial joins the box serial and channel ID, e.g. box "ABC" and channel
            // "3" give "ABC_3" and the cache key "AddYS_Sn_ABC_3".
            string sn = macZJ.machine_sn + "_" + channelID;
            string key = "AddYS_Sn_" + sn;
            object obj = LTP.Common.DataCache.GetCache(key);
            if (obj == null)
            {
                try
                {
                    // The product kind is looked up by its name in the box's own database; if the
                    // lookup yields null, `Convert.ToInt32` gives 0.
                    string sql = string.Format("SELECT ID FROM  [{0}].dbo.MachinesProduct WHERE Name='AI.YS盒子通道'", macZJ.DBName);
                    int ProduceKind = Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle(sql));

                    // The existence check and the insert run as one batch, so a repeated call for
                    // a serial that already has a non-deleted row inserts nothing. Only the
                    // database name and product kind are formatted into the text; the other values
                    // are bound as parameters.
                    sql = string.Format(@"if not exists(select * from [{1}].dbo.Machines where  machine_sn=@sn and Deleted=0)
                begin
                    INSERT [{1}].dbo.[Machines] ([MachineAlias],[ConnectType],[MachineNumber],[ProduceKind],[AUTODEL],[devType],[Area],[AreaName],[machine_sn],[ErrorDelay],[Delay],[ResLogDay],[ResLogDelCount],[ResLogCount],[TransTimes],[TransInterval],[TransFlag],[Realtime],[Encrypt],[UserStamp],[TempStamp],[webport],[webport_bianface],[devTypeUse],[Deleted],[IP])
                    VALUES (@MachineAlias,1,N'1000',{0},1,79,@Area,@AreaName,@sn,30,30,18250,10000,50000,N'00:00;14:05;16:41',1,1000000000,1,0,0,0,82,6690,1,0,@IP)
                end", ProduceKind, macZJ.DBName);
                    // A null channel name, area, area name or IP is bound as an empty string.
                    DBUtility.DbHelperSQL.ExecuteSql(sql,
                        new SqlParameter("@MachineAlias", channelName ?? ""),
                        new SqlParameter("@sn", sn),
                        new SqlParameter("@Area", macZJ.Area ?? ""),
                        new SqlParameter("@AreaName", macZJ.AreaName ?? ""),
                        new SqlParameter("@IP", ip ?? ""));

                    // The select must return the columns read below. The "3" query reads the real
                    // InSchool column, while the other modes return 0 in its place. FKZYAddress is
                    // only selected in mode "2" of the meltetor build, so reading it below stays
                    // behind the same checks.
                    switch (siteAndAttendance)
                    {
                        case "1":
                            sql = string.Format(@"select top 1 [ID],[MachineAlias],[Area],[AreaName],[machine_sn],[CNTTimes],devTypeUse,inout,0 as InSchool,'machines'AS FromTable from [{1}].dbo.Machines where machine_sn=@sn and Deleted=0 ", sn, macZJ.DBName);
                            break;
                        case "2":
                            if (DBUtility.Util.WebCustom == WebCustom.meltetor.ToString())
                            {
                                sql = string.Format(@"select top 1 [ID],[MachineAlias],[Area],[AreaName],[machine_sn],[CNTTimes],devTypeUse,inout,0 as InSchool,'machines'AS FromTable,FKZYAddress from [{1}].dbo.Machines where machine_sn=@sn and Deleted=0 ", sn, macZJ.DBName);
                            }
                            else
                            {
                                sql = string.Format(@"select top 1 [ID],[MachineAlias],[Area],[AreaName],[machine_sn],[CNTTimes],devTypeUse,inout,0 as InSchool,'machines'AS FromTable from [{1}].dbo.Machines where machine_sn=@sn and Deleted=0 ", sn, macZJ.DBName);
                            }
                            break;
                        case "3":
                            sql = string.Format(@"select top 1 [ID],[MachineAlias],[Area],[AreaName],[machine_sn],[CNTTimes],devTypeUse,inout,InSchool,'machines'AS FromTable from [{1}].dbo.Machines where machine_sn=@sn and Deleted=0 ", sn, macZJ.DBName);
                            break;
                        case "4":
                            sql = string.Format(@"select top 1 [ID],[MachineAlias],[Area],[AreaName],[machine_sn],[CNTTimes],devTypeUse,inout,0 as InSchool,'machines'AS FromTable from [{1}].dbo.Machines where machine_sn=@sn and Deleted=0 ", sn, macZJ.DBName);
                            break;
                        default:
                            break;
                    }

                    // Only the first returned row is read; a missing column or unparsable value
                    // throws into the catch below.
                    DataTable dt = DBUtility.DbHelperSQL.Query(sql, new SqlParameter("@sn", sn)).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        sysmac = new Model.LTPCache();
                        sysmac.machine_sn = dt.Rows[0]["machine_sn"].ToString();
                        sysmac.Area = dt.Rows[0]["Area"].ToString();
                        sysmac.AreaName = dt.Rows[0]["AreaName"].ToString();
                        sysmac.MachineAlias = dt.Rows[0]["MachineAlias"].ToString();
                        sysmac.FromTable = dt.Rows[0]["FromTable"].ToString();
                        sysmac.devTypeUse = dt.Rows[0]["devTypeUse"].ToString();
                        sysmac.ID = int.Parse(dt.Rows[0]["ID"].ToString());
                        // An empty `FKZYAddress` leaves the field at its default instead of being
                        // parsed.
                        if (siteAndAttendance == "2" && DBUtility.Util.WebCustom == WebCustom.meltetor.ToString()) { if (dt.Rows[0]["FKZYAddress"].ToString() != "") { sysmac.FKZYAddress = int.Parse(dt.Rows[0]["FKZYAddress"].ToString()); } }
                        // An empty `CNTTimes`, which also covers a database null because its
                        // `ToString` is empty, is replaced by the current time to the minute.
                        if (dt.Rows[0]["CNTTimes"].ToString() == "")
                        {
                            sysmac.ConnTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        }
                        else
                        {
                            sysmac.ConnTime = dt.Rows[0]["CNTTimes"].ToString();
                        }
                        // Database name and customer code come from the box record, not the row; a
                        // name "X" yields the prefix "[X].dbo.", which `Add` passes on to the DAL.
                        sysmac.DBName = macZJ.DBName;
                        if (!string.IsNullOrEmpty(sysmac.DBName))
                        {
                            sysmac.DBNameStr = $"[{sysmac.DBName}].dbo.";
                        }
                        sysmac.CustomCode = macZJ.CustomCode;
                        // `int.Parse` throws on an empty `inout` or `InSchool`, and that failure
                        // is rethrown by the catch.
                        sysmac.inout = int.Parse(dt.Rows[0]["inout"].ToString());
                        sysmac.InSchool = int.Parse(dt.Rows[0]["InSchool"].ToString());
                    }

                    // The record is cached for 60 minutes even when it is empty, so later calls
                    // for this serial skip the database until it expires.
                    int expire = 60;
                    LTP.Common.DataCache.SetCache(key, sysmac, DateTime.Now.AddMinutes(expire), TimeSpan.Zero);
                }
                catch
                {
                    // Every failure in the block, SQL or parsing, surfaces as a `TimeoutException`
                    // whose message carries the serial; the caught exception is not attached.
                    throw new System.TimeoutException(string.Format("获取设备序列号为{0}的设备异常", sn));
                }
            }
            else
            {
                sysmac = (Model.LTPCache)obj;
            }
            return sysmac;
        }

        /// <summary>
        /// Finds a device by exact, case-sensitive serial in the cached list. When the list is
        /// empty or absent, it rebuilds and returns the match, calling `SaveSn` only if none is
        /// found. When a non-empty list lacks the serial, it rebuilds, always calls `SaveSn`, and
        /// returns the match from the new list or null.
        /// </summary>
        public static Model.LTPCache GetCache(string sn)
        {
            string siteAndAttendance = DAL.cache.GetSiteAndAttendance();
            string DBName = DAL.cache.GetDBName();
            string sql = "";
            List<Model.LTPCache> list = new List<Model.LTPCache>();
            object obj = LTP.Common.DataCache.GetCache(Macdata);
            // The cast yields null when nothing is cached under the key, which sends control to
            // the rebuild branch.
            list = (List<LTPCache>)obj;
            if (list != null && list.Count > 0)
            {
                var findQuery = list.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();

                if (findQuery != null)
                {
                    return findQuery;
                }
                else
                {
                    Setcache();
                    SaveSn(sn);
                    // The list is read again from the cache because `Setcache` replaced the entry.
                    return ((List<LTPCache>)LTP.Common.DataCache.GetCache(Macdata)).Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                }
            }
            else
            {
                List<Model.LTPCache> listTmp = new List<Model.LTPCache>();
                // `Setcache` stores a list under `Macdata`, possibly an empty one, before this
                // read.
                Setcache();
                obj = LTP.Common.DataCache.GetCache(Macdata);
                listTmp = (List<LTPCache>)obj;
                var findQuery = listTmp.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();

                if (findQuery != null)
                {
                    return findQuery;
                }
                else
                {
                    SaveSn(sn);
                    return null;
                }
            }

        }

        /// <summary>
        /// Records an unknown serial in `Machines_sn` once, with null stored as an empty string.
        /// Any error is swallowed so that the lookup in `GetCache` still returns.
        /// </summary>
        private static void SaveSn(string sn)
        {
            try
            {
                string sql = "if not exists(select 8 from dbo.Machines_sn where machine_sn=@sn) INSERT INTO dbo.Machines_sn ( machine_sn )VALUES ( @sn )";
                DBUtility.DbHelperSQL.ExecuteSql(sql, new SqlParameter("@sn", sn ?? ""));
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Rebuilds the whole device list for the current mode. Mode 1 reads devType 113 or 79
        /// machines from the default database. Mode 2 adds `cyQiYu` data by `PZNO` and appends
        /// `wmMjDevice` rows, using their machine number as the serial. Modes 3 and 4 read the
        /// cross-database view `vv_machines`, leaving out one named database, and load `Enterprise`
        /// to map database names to codes.
        /// </summary>
        public static void Setcache()
        {
            string siteAndAttendance = DAL.cache.GetSiteAndAttendance();
            string DBName = DAL.cache.GetDBName();
            List<Model.LTPCache> list = new List<Model.LTPCache>();
            string sql = "";
            string sqlConn = "";
            DataTable dtConn = null;
            switch (siteAndAttendance)
            {
                case "1":
                    sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,m.inout,0 AS InSchool,m.machine_sn,'' AS QyNO,
                    m.MachineAlias,m.Id,'' AS PZNO,'machines'AS FromTable,0 as EnableFk
                    FROM  machines  AS m  WHERE m.ID>0  and m.Deleted=0   AND m.devType IN(113,79)  ";
                    break;
                case "2":
                    sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0 AS inout,0 AS InSchool,m.machine_sn,c.QyNO,
                    m.MachineAlias,m.Id,m.PZNO,'machines'AS FromTable,m.EnableFk
                    FROM  machines  AS m left  JOIN cyQiYu AS c ON m.PZNO=c.QyNO WHERE m.ID>0  and m.Deleted=0   AND m.devType IN(113,79) 
                    UNION ALL
                    SELECT Area_bh AS Area,DeviceName AS AreaName,devType,'' AS devTypeUse ,
                    0 AS inout,0 AS InSchool,cast(MachineNumber as varchar(50)) AS machine_sn,
                    '' AS QyNO,MachineAlias,ID,'' AS PZNO,'wmMjDevice' AS FromTable,EnableFk
                    FROM wmMjDevice WHERE ID>0 ";
                    break;
                case "3":
                    sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,inout,InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable,0 as EnableFk
                    from vv_machines m where [db_name] !='S1000'   AND m.devType IN(113,79)  and m.Deleted=0 ";
                    // `Enterprise` is read once per rebuild and then searched in memory for each
                    // device row.
                    sqlConn = "select Code,DBName from dbo.Enterprise";
                    dtConn = DBUtility.DbHelperSQL.Query(sqlConn).Tables[0];
                    break;
                case "4":
                    sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0  as inout,0  as InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable,0 as EnableFk
                    from vv_machines m where [db_name] !='E1000'   AND m.devType IN(113,79)  and m.Deleted=0 ";
                    sqlConn = "select Code,DBName from dbo.Enterprise";
                    dtConn = DBUtility.DbHelperSQL.Query(sqlConn).Tables[0];
                    break;
            }
            DataTable dt = DBUtility.DbHelperSQL.Query(sql).Tables[0];
            DataRow dr = null;
            DataRow[] lst = null;

            if (dt.Rows.Count > 0)
            {
                Model.LTPCache model = new Model.LTPCache();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dr = dt.Rows[i];
                    model = new Model.LTPCache();
                    model.Area = dr["Area"].ToString();
                    model.AreaName = dr["AreaName"].ToString();
                    // In mode 1 `Area` must parse as an integer; a non-numeric value throws,
                    // aborting the rebuild before `SetCache`, so the previous cache entry stays.
                    if (siteAndAttendance.Equals("1")) //单位模式、没有绑定部门。
                    {
                        model.DeptID = Int32.Parse(model.Area);
                    }
                    model.devType = int.Parse(dr["devType"].ToString());
                    model.devTypeUse = dr["devTypeUse"].ToString();
                    // Outside mode 2, `wz` is taken from `PZNO` only for devTypeUse "5".
                    if (!siteAndAttendance.Equals("2"))
                    {
                        model.inout = int.Parse(dr["inout"].ToString());
                        if (model.devTypeUse.Equals("5"))
                        {
                            model.wz = dr["PZNO"].ToString();
                        }
                    }
                    // Every query returns `EnableFk`; modes 1, 3 and 4 supply the constant 0.
                    model.EnableFk = dr["EnableFk"].ToString();
                    // This assignment runs in every mode and overwrites the value set above.
                    // The mode "2" query supplies 0 for inout.
                    model.inout = int.Parse(dr["inout"].ToString());
                    model.machine_sn = dr["machine_sn"].ToString();
                    model.MachineAlias = dr["MachineAlias"].ToString();
                    model.PZNO = dr["PZNO"].ToString();
                    model.ID = int.Parse(dr["ID"].ToString());
                    model.InSchool = int.Parse(dr["InSchool"].ToString());
                    model.FromTable = dr["FromTable"].ToString();

                    // In modes 3 and 4 the customer code comes from the first `Enterprise` row
                    // with the same `DBName`. E.g. `db_name` "D1" with `Enterprise` row (Code
                    // "C9", DBName "D1") gets `CustomCode` "C9"; without such a row the device is
                    // skipped and never cached.
                    if (dtConn != null && (siteAndAttendance == "4" || siteAndAttendance == "3"))
                    {
                        model.DBName = dr["db_name"].ToString();
                        lst = dtConn.Select(string.Format("DBName='{0}'", model.DBName), null);
                        if (lst.Length > 0)
                        {
                            model.CustomCode = lst[0]["Code"].ToString();
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Other modes give every record the configured database name.
                        model.DBName = DBName;
                    }
                    if (!string.IsNullOrEmpty(model.DBName))
                    {
                        model.DBNameStr = $"[{model.DBName}].dbo.";
                    }
                    list.Add(model);
                }
            }

            // The new list fully replaces the cached one, expiring 8 minutes ahead. An empty list
            // is stored too, and `GetCache` treats it as a reason to rebuild on its next call.
            LTP.Common.DataCache.SetCache(Macdata, list, DateTime.Now.AddMinutes(8), TimeSpan.Zero);
        }

        /// <summary>
        /// This maps the box's alarm codes to display names, and an unknown code is stored
        /// unchanged.
        /// </summary>
        private static string AIAlarmType(string AlarmType)
        {
            // A null code falls to the default branch and is returned as null.
            string alarm = AlarmType;
            switch (AlarmType)
            {
                case "ChefHatAlarm":
                    alarm = "厨师帽检测预警";
                    break;
                case "SafetyHelmetAlarm":
                    alarm = "安全帽检测预警";
                    break;
                case "ConflagrationAlarm":
                    alarm = "烟火检测预警";
                    break;
                case "SmokingAlarm":
                    alarm = "吸烟检测预警";
                    break;
                case "TelephoningAlarm":
                    alarm = "打电话检测预警";
                    break;
                case "WorkClothesAlarm":
                    alarm = "工作服检测预警";
                    break;
                case "FastMoving":
                    alarm = "快速移动检测预警";
                    break;
                default:
                    break;
            }


            return alarm;
        }

        /// <summary>
        /// Stores one alarm event from the box `macZJ`. The event's `SourceID` becomes the channel
        /// ID and `SourceName` the channel alias, passed to `GenMac` with an empty IP. Exceptions
        /// from `GenMac` propagate to the caller.
        /// </summary>
        public static void Add(AramEvertInfo.Root model, Model.LTPCache macZJ, string rootPath)
        {
            DAL.YSAI.AIAlarm dbAIAlarm = new DAL.YSAI.AIAlarm();
            Model.LTPCache channel = GenMac(macZJ, model.SourceID.ToString(), model.SourceName, "");
            if (channel != null)
            {
                string siteAndAttendance = DAL.cache.GetSiteAndAttendance();
                Model.YSAI.AIAlarm modelAIAlarm = new Model.YSAI.AIAlarm();
                modelAIAlarm.DeptID = macZJ.DeptID;
                modelAIAlarm.MachineID = channel.ID;
                modelAIAlarm.CheckTime = DBUtility.Util.TicksToDateBySeconds(model.TimeStamp);
                modelAIAlarm.AlarmType = AIAlarmType(model.AlarmType);

                // `DataID` joins sequence and timestamp, e.g. Seq 17 and TimeStamp 5000 give
                // "17_5000" and picture files "17_5000_1.JPEG" and "17_5000_2.JPEG".
                modelAIAlarm.DataID = string.Format("{0}_{1}", model.Seq, model.TimeStamp);
                // Picture fields start empty, so a missing or unsaved image is stored as an empty
                // string.
                modelAIAlarm.AlarmPicture1 = "";
                modelAIAlarm.AlarmPicture2 = "";
                if (model.AlarmPicture.ImageInfoList != null)
                {
                    if (model.AlarmPicture.ImageInfoList.Count >= 1 && !string.IsNullOrEmpty(model.AlarmPicture.ImageInfoList[0].Data))
                    {
                        string fileName = modelAIAlarm.DataID + "_1.JPEG";
                        string path = "";
                        string subPath = "";
                        // The folder depends on mode: mode 1 uses the department ID, modes 3 and 4
                        // the customer code, others the flat AI folder. With `DeptID` 12 the
                        // relative path is "\Resources\AI\12\17_5000_1.JPEG".
                        if (siteAndAttendance == "1")
                        {
                            subPath = "\\Resources\\AI\\" + macZJ.DeptID.ToString();
                            path = "\\Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (siteAndAttendance == "3" || siteAndAttendance == "4")
                        {
                            subPath = "\\Resources\\AI\\" + macZJ.CustomCode.ToString();
                            path = "\\Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            subPath = "\\Resources\\AI";
                            path = "\\Resources\\AI\\" + fileName;
                        }
                        // `rootPath` is prepended only for writing to disk. The stored value stays
                        // relative with forward slashes, e.g. "/Resources/AI/12/17_5000_1.JPEG",
                        // and is set only when `Base64StringToImage` returns non-null.
                        string fileFullPath = rootPath + path;
                        subPath = rootPath + subPath;
                        if (DBUtility.Util.Base64StringToImage(model.AlarmPicture.ImageInfoList[0].Data, subPath, fileFullPath) != null)
                        {
                            modelAIAlarm.AlarmPicture1 = path.Replace("\\", "/");
                        }
                    }
                    // The second snapshot is saved when the list holds two or more images.
                    if (model.AlarmPicture.ImageInfoList.Count >= 2 && !string.IsNullOrEmpty(model.AlarmPicture.ImageInfoList[1].Data))
                    {
                        // This block repeats the first-image steps with suffix "_2" and the second
                        // list entry, filling `AlarmPicture2`.
                        string fileName = modelAIAlarm.DataID + "_2.JPEG";
                        string path = "";
                        string subPath = "";
                        if (siteAndAttendance == "1")
                        {
                            subPath = "\\Resources\\AI\\" + macZJ.DeptID.ToString();
                            path = "\\Resources\\AI\\" + macZJ.DeptID.ToString() + "\\" + fileName;
                        }
                        else if (siteAndAttendance == "3" || siteAndAttendance == "4")
                        {
                            subPath = "\\Resources\\AI\\" + macZJ.CustomCode.ToString();
                            path = "\\Resources\\AI\\" + macZJ.CustomCode.ToString() + "\\" + fileName;
                        }
                        else
                        {
                            path = "\\Resources\\AI\\" + fileName;
                            subPath = "\\Resources\\AI";
                        }
                        string fileFullPath = rootPath + path;
                        subPath = rootPath + subPath;
                        if (DBUtility.Util.Base64StringToImage(model.AlarmPicture.ImageInfoList[1].Data, subPath, fileFullPath) != null)
                        {
                            modelAIAlarm.AlarmPicture2 = path.Replace("\\", "/");
                        }
                    }
                }

                // The alarm is written with the box's database prefix, whether or not any picture
                // was saved.
                dbAIAlarm.Add(modelAIAlarm, macZJ.DBNameStr);
            }
        }
    }
}
