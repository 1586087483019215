/*
 * Each public Get method asks Next for the device's next command of one number, wraps it with
 * Frame, and then either marks it done at once (Once) or hands its ID back through comid so the
 * caller can later report the outcome with Updata (Tracked and the person methods). An empty
 * string means there is nothing to send. Updata also keeps MachineEmp in step with person commands
 * that succeeded.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using DBUtility;
using Model.MegVii;
using Model.MegVii.SubscribePush_Down;
using Newtonsoft.Json;

namespace DAL.MegVii
{
    /// <summary>
    /// 旷视设备指令: the device's pending MachineOperComm rows (OperSing 0, oldest first) as the
    /// HTTP requests the terminal runs, "comid&amp;METHOD path HTTP/1.1" + headers + JSON body.
    /// Commands whose answer Echo follows (102, 105, 106, 119, 133) stay pending until Updata;
    /// the others are marked done when sent.
    /// </summary>
    public class GetRequest
    {
        private readonly Model.LTPCache mac;

        public GetRequest(Model.LTPCache _mac) : this(_mac, false)
        {
        }

        public GetRequest(Model.LTPCache _mac, bool _isCache)
        {
            this.mac = _mac;
        }

        /// <summary>
        /// Recomputed from mac.DBName on every use.
        /// </summary>
        private string db { get { return cache.DBPrefix(mac.DBName); } }

        /// <summary>The command comid, or else the oldest pending one numbered num, with its person; null when none.</summary>
        private DataRow Next(string sn, int num, ref int comid)
        {
            // AND binds tighter than OR. A nonzero comid therefore selects that exact command of
            // this device whatever its number or state, and comid 0 selects the oldest pending
            // command numbered num. Kaoqinhao comes from EmpInfo and falls back to the command's
            // own value when no employee matches.
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 c.ID,ISNULL(e.Kaoqinhao,c.Kaoqinhao) AS Kaoqinhao,e.Name,e.cardnumber,e.Shenfenzheng FROM " + db + "MachineOperComm c LEFT JOIN " + db
                + "EmpInfo e ON e.EmpId=c.EmpID WHERE c.machine_sn=@sn AND (c.ID=@id OR @id=0 AND c.CommandNum=@num AND c.OperSing=0) ORDER BY c.ID",
                new SqlParameter("@sn", sn), new SqlParameter("@id", comid), new SqlParameter("@num", num)).Tables[0];
            // comid leaves as the found ID, or 0 when nothing matched.
            comid = dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0]["ID"]);
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        private static string Frame(int comid, string method, string path, string json)
        {
            // For comid 12, GET and /api/persons/ids with an empty body, the result is "12&GET
            // /api/persons/ids HTTP/1.1" plus headers with Content-Length:0. The length counts
            // UTF-8 bytes, so each Chinese character in the body adds 3.
            return comid + "&" + method + " " + path + " HTTP/1.1\r\nHost:localhost\r\nContent-Length:" + Encoding.UTF8.GetByteCount(json) + "\r\nContent-Type:application/json\r\n\r\n" + json;
        }

        /// <summary>A command without an answer to follow: sent once and marked done.</summary>
        private string Once(string sn, int num, string method, string path, string json)
        {
            int comid = 0;
            if (Next(sn, num, ref comid) == null) return "";
            // The command is marked done (1, 已下发) before the frame is returned, so Next will not
            // offer it again.
            Updata(1, comid, "已下发");
            return Frame(comid, method, path, json);
        }

        private string Tracked(string sn, int num, ref int comid, string method, string path, string json)
        {
            // comid is reset so Next looks for the oldest pending command rather than a particular
            // ID.
            comid = 0;
            return Next(sn, num, ref comid) == null ? "" : Frame(comid, method, path, json);
        }

        /// <summary>重启设备 114</summary>
        public string GetStartdev(string sn)
        {
            return Once(sn, 114, "POST", "/api/devices/reboot", "");
        }

        /// <summary>设置设备时间 117</summary>
        public string GetdevTime(string sn)
        {
            // The zzz format adds the local UTC offset, such as +08:00.
            return Once(sn, 117, "PUT", "/api/devices/time", "{\"time\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "\"}");
        }

        /// <summary>删除设备通行记录 100</summary>
        public string GetDeleteAll(string sn)
        {
            return Once(sn, 100, "DELETE", "/api/passes", "");
        }

        /// <summary>删除全部人员 107</summary>
        public string GetDeleteallemps(string sn)
        {
            return Once(sn, 107, "DELETE", "/api/persons", "");
        }

        /// <summary>远程开门 201</summary>
        public string GetOpenDoor(string sn)
        {
            return Once(sn, 201, "POST", "/api/devices/door", "");
        }

        /// <summary>删除指定人员 106</summary>
        public string GetDeleteempsItem(string sn, ref int comid)
        {
            // Reset for the same reason as in Tracked; the command stays pending until Updata.
            comid = 0;
            DataRow dr = Next(sn, 106, ref comid);
            // The device identifies the person by the Kaoqinhao at the end of the path.
            return dr == null ? "" : Frame(comid, "DELETE", "/api/persons/item/" + dr["Kaoqinhao"], "");
        }

        /// <summary>添加人员 105</summary>
        public string GetAddempsItem(string sn, ref int comid)
        {
            comid = 0;
            DataRow dr = Next(sn, 105, ref comid);
            return dr == null ? "" : Frame(comid, "POST", "/api/persons/item", PersonJson(dr));
        }

        /// <summary>人员已存在时的修改: "gid*|*json" of the command's person, "" when the command is gone.</summary>
        public string SetGetUserJosn(string sn, int comid, string val)
        {
            // comid is not reset, so Next fetches that exact command even if it is no longer
            // pending; the result is "" only when no such command exists for this device.
            DataRow dr = Next(sn, 105, ref comid);
            return dr == null ? "" : dr["Kaoqinhao"] + "*|*" + PersonJson(dr);
        }

        private static string PersonJson(DataRow dr)
        {
            // Missing employee columns from the LEFT JOIN are DBNull, and DBNull.ToString gives
            // "". Every person is put in group "1".
            return JsonConvert.SerializeObject(new { person_id = dr["Kaoqinhao"].ToString(), person_name = dr["Name"].ToString(), card_number = dr["cardnumber"].ToString(), id_number = dr["Shenfenzheng"].ToString(), group_list = new[] { "1" } });
        }

        /// <summary>下载设备人员 133</summary>
        public string GetDevsUser(string sn, ref int comid)
        {
            return Tracked(sn, 133, ref comid, "GET", "/api/persons/ids", "");
        }

        /// <summary>设备信息 119</summary>
        public string GetDevsInform(string sn, ref int comid)
        {
            return Tracked(sn, 119, ref comid, "POST", "/api/devices/info", "");
        }

        /// <summary>下载记录 102: the last two months from offset 0</summary>
        public string GetDownjl(string sn, ref int comid)
        {
            // The first page fills the offset placeholder with 0.
            return Tracked(sn, 102, ref comid, "POST", "/api/passes/query", GetJLFomrat(sn, comid, null).JsonFormat.Replace("@offset@", "0"));
        }

        /// <summary>The records query of the command, with "@offset@" where the page starts.</summary>
        public DownJLTask GetJLFomrat(string sn, int comid, DownJLTask downTask)
        {
            if (downTask == null) downTask = new DownJLTask();
            string zone = DateTime.Now.ToString("zzz");
            // The range runs from the first day of the month two months back at 00:00:00 to today
            // at 23:59:59, both with the local offset. A day in month M gives the 1st of M−2.
            // Pages hold 100 records.
            downTask.JsonFormat = "{\"start_time\":\"" + DateTime.Today.AddMonths(-2).ToString("yyyy-MM-01") + "T00:00:00" + zone + "\",\"end_time\":\""
                + DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59" + zone + "\",\"offset\":@offset@,\"limit\":100}";
            return downTask;
        }

        /// <summary>
        /// 更新指令状态 (1 done, 100 in progress, -100 failed). A person added (105) or deleted (106)
        /// is then on the device, or no longer, in MachineEmp.
        /// </summary>
        public int Updata(int state, int comid, string remark)
        {
            SqlParameter[] p = { new SqlParameter("@state", state), new SqlParameter("@remark", remark ?? ""), new SqlParameter("@id", comid) };
            // The state is written whatever its value; rows is the count this update returns.
            int rows = DbHelperSQL.ExecuteSql("UPDATE " + db + "MachineOperComm SET OperSing=@state,remark=@remark,OperTime=getdate() WHERE ID=@id", p);
            // Only commands 105 and 106 whose employee still exists in EmpInfo yield a row here.
            DataTable dt = DbHelperSQL.Query("SELECT c.machine_sn,c.CommandNum,c.EmpID,e.Kaoqinhao,e.Name FROM " + db + "MachineOperComm c JOIN " + db + "EmpInfo e ON e.EmpId=c.EmpID WHERE c.ID=@id AND c.CommandNum IN (105,106)",
                new SqlParameter("@id", comid)).Tables[0];
            // Only a success (state 1) touches MachineEmp; states 100 and −100 leave it as it is.
            if (state == 1 && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // The device's entry for this Kaoqinhao is removed first. For 106 that is the
                // whole effect, and for 105 it keeps a repeated add from leaving two entries.
                DbHelperSQL.ExecuteSql("DELETE FROM " + db + "MachineEmp WHERE machine_sn=@sn AND Kaoqinhao=@k", new SqlParameter("@sn", dr["machine_sn"]), new SqlParameter("@k", dr["Kaoqinhao"]));
                if (Convert.ToInt32(dr["CommandNum"]) == 105)
                {
                    // The new entry records the command ID that put the person on the device.
                    DbHelperSQL.ExecuteSql("INSERT INTO " + db + "MachineEmp(machine_sn,EmpID,Kaoqinhao,MacEmpName,comid) VALUES(@sn,@emp,@k,@name,@id)", new SqlParameter("@sn", dr["machine_sn"]),
                        new SqlParameter("@emp", dr["EmpID"]), new SqlParameter("@k", dr["Kaoqinhao"]), new SqlParameter("@name", dr["Name"]), new SqlParameter("@id", comid));
                }
            }
            return rows;
        }

        public void Log(string msg, LogType type)
        {
            // Writes only when Util.WriteDebugLog is set, under a category prefixed "旷视-" and the
            // log type.
            if (Util.WriteDebugLog) BLL.LogManage.WriteLogKS("旷视-" + type, msg);
        }
    }
}
