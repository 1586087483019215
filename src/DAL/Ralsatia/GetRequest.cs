using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using Newtonsoft.Json;

namespace DAL.Ralsatia
{
    /// <summary>
    /// Ralsatia 终端指令: the terminal's next pending MachineOperComm command (OperSing=0) as the
    /// request {method, req_id = the command's ID, params} that the terminal answers with the same
    /// method and req_id; "" when there is none. DevRequest stores the answers (push*).
    /// </summary>
    public class GetRequest
    {
        private readonly Model.LTPCache mac;

        public GetRequest(Model.LTPCache _mac)
        {
            this.mac = _mac;
        }

        /// <summary>重启 (114)</summary>
        public string GetStartdev(string sn)
        {
            return Command(sn, 114, "pushRebootDevice", r => new { DeviceId = sn });
        }

        /// <summary>校时: the terminal sets its clock from the Timestamp of the register and heartbeat replies.</summary>
        public string GetdevTime(string sn)
        {
            return "";
        }

        /// <summary>清空设备数据: the terminal has no such request.</summary>
        public string GetDeleteAll(string sn)
        {
            return "";
        }

        /// <summary>删除全部人员 (107)</summary>
        public string GetDeleteallemps(string sn)
        {
            return Command(sn, 107, "pushChangePersons", r => new { DeviceId = sn, Type = "DeleteAll", PersonIDs = new string[0] });
        }

        /// <summary>删除人员 (106)</summary>
        public string GetDeleteempsItem(string sn)
        {
            return Command(sn, 106, "pushChangePersons", r => new { DeviceId = sn, Type = "Delete", PersonIDs = new[] { r["Kaoqinhao"].ToString() } });
        }

        /// <summary>
        /// 下发人员 (105): the terminal fetches the person with getPersonsById and reports its
        /// progress with pushChangePersons (or loadPersonInfo when it cannot load the person).
        /// </summary>
        public string GetAddempsItemNew(string sn)
        {
            return Command(sn, 105, "pushChangePersons", r =>
            {
                string id = r["ID"].ToString(), personId = r["Kaoqinhao"].ToString();
                EmpInfoList.dicEmp[mac.DBName + "|" + id] = personId;
                cache.GetCacheEmpComid(sn, int.Parse(id), personId);
                return new { DeviceId = sn, Type = "Add", PersonIDs = new[] { personId } };
            });
        }

        /// <summary>读取设备全部人员ID (133)</summary>
        public string GetDevsUser(string sn)
        {
            return Command(sn, 133, "pushGetAllPersonID", r => new { DeviceId = sn });
        }

        /// <summary>下载记录: the terminal uploads its records by itself (uploadRecords).</summary>
        public string GetDownjl(string sn)
        {
            return "";
        }

        /// <summary>远程开门 (201): done once sent, as the terminal does not answer it.</summary>
        public string GetOpenDoor(string sn)
        {
            return Command(sn, 201, "openDoor", r =>
            {
                DbHelperSQL.ExecuteSql("UPDATE " + mac.DBNameStr + "MachineOperComm SET OperSing=1,remark=N'WebSocket执行成功',OperTime=GETDATE() WHERE ID=@id", new SqlParameter("@id", r["ID"]));
                return new { DeviceId = sn };
            });
        }

        /// <summary>设备信息: the terminal sends it with registerDevice.</summary>
        public string GetDevsInform(string sn)
        {
            return "";
        }

        private string Command(string sn, int commandNum, string method, Func<DataRow, object> parameters)
        {
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 ID,Kaoqinhao FROM " + mac.DBNameStr + "MachineOperComm WHERE machine_sn=@sn AND CommandNum=@num AND OperSing=0 ORDER BY ID",
                new SqlParameter("@sn", sn), new SqlParameter("@num", commandNum)).Tables[0];
            if (dt.Rows.Count == 0) return "";
            return JsonConvert.SerializeObject(new { method, req_id = Convert.ToInt32(dt.Rows[0]["ID"]), @params = parameters(dt.Rows[0]) });
        }
    }

    /// <summary>下发中的人员: "{DBName}|{comid}" → person ID, until the terminal reports it done.</summary>
    public static class EmpInfoList
    {
        public static Dictionary<string, string> dicEmp = new Dictionary<string, string>();
    }
}
