/*
 * Reads and closes the commands a face lock has pending in MachineOperComm. GetAddempsItem and
 * GetDeleteempsItem turn pending rows of commands 105 and 106 into request bodies through Pending,
 * and Updata records the outcome of one command. The database prefix is computed once, at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.FaceLock
{
    /// <summary>
    /// 人脸锁指令: the lock's pending commands in MachineOperComm (105 注册钥匙, 106 删除钥匙).
    /// </summary>
    public class GetRequest
    {
        private readonly string db;

        public GetRequest(Model.LTPCache mac)
        {
            db = cache.DBPrefix(mac.DBName);
        }

        /// <summary>
        /// Returns only commands not yet handled (OperSing 0) that name an employee (EmpID &gt; 0),
        /// on a non-deleted machine with this serial and device type, oldest ID first. keyInfo is
        /// the photo path from the employee's newest RsEmpPhoto row (latest ModifyTime, then
        /// highest ID), or "" when there is none.
        /// </summary>
        private DataTable Pending(string sn, int devType, int command)
        {
            return DbHelperSQL.Query("SELECT c.ID,c.CommandNum,c.EmpID,ISNULL((SELECT TOP 1 r.PhotoPath FROM " + db + "RsEmpPhoto r WHERE r.EmpID=c.EmpID ORDER BY r.ModifyTime DESC,r.ID DESC),'') AS keyInfo FROM " + db
                + "MachineOperComm c JOIN " + db + "Machines m ON m.machine_sn=c.machine_sn AND m.Deleted=0 WHERE c.machine_sn=@sn AND m.devType=@devType AND c.CommandNum=@cmd AND c.OperSing=0 AND c.EmpID>0 ORDER BY c.ID",
                new SqlParameter("@sn", sn), new SqlParameter("@devType", devType), new SqlParameter("@cmd", command)).Tables[0];
        }

        public List<Model.FaceLock.RegBody> GetAddempsItem(string machine_sn, int devType)
        {
            List<Model.FaceLock.RegBody> list = new List<Model.FaceLock.RegBody>();
            foreach (DataRow dr in Pending(machine_sn, devType, 105).Rows)
            {
                // userFlag carries the EmpID, and keyInfo the photo path, to the lock.
                list.Add(new Model.FaceLock.RegBody { ID = Convert.ToInt32(dr["ID"]), comtype = Convert.ToInt32(dr["CommandNum"]), userFlag = Convert.ToInt32(dr["EmpID"]), keyInfo = dr["keyInfo"].ToString() });
            }
            return list;
        }

        /// <summary>Deletions remove all of the employee's keys on the lock (deleteType 1, by userFlag).</summary>
        public List<Model.FaceLock.Delquery> GetDeleteempsItem(string machine_sn, int devType)
        {
            List<Model.FaceLock.Delquery> list = new List<Model.FaceLock.Delquery>();
            foreach (DataRow dr in Pending(machine_sn, devType, 106).Rows)
            {
                // Deletion bodies carry no keyInfo, only the employee's ID as userFlag.
                list.Add(new Model.FaceLock.Delquery { deleteType = 1, ID = Convert.ToInt32(dr["ID"]), comtype = Convert.ToInt32(dr["CommandNum"]), userFlag = Convert.ToInt32(dr["EmpID"]) });
            }
            return list;
        }

        /// <summary>Closes the command: OperSing = state, remark = the outcome.</summary>
        public int Updata(int state, int comtype, int ID, string remark)
        {
            // The row must match both ID and CommandNum, so a command number that does not fit the
            // ID updates nothing. A null remark is stored as "".
            return DbHelperSQL.ExecuteSql("UPDATE " + db + "MachineOperComm SET OperSing=@state,remark=@remark,OperTime=GETDATE() WHERE ID=@ID AND CommandNum=@comtype",
                new SqlParameter("@state", state), new SqlParameter("@remark", remark ?? ""), new SqlParameter("@ID", ID), new SqlParameter("@comtype", comtype));
        }
    }
}
