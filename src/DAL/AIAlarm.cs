using System;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.YSAI
{
    /// <summary>
    /// 数据访问类: AIAlarm (AI盒子预警) of a tenant database
    /// </summary>
    public class AIAlarm
    {
        /// <summary>Stores one alarm; dbNameStr is "[db].dbo." (null for the connection's database).</summary>
        public int Add(Model.YSAI.AIAlarm model, string dbNameStr)
        {
            string sql = string.Format("INSERT INTO {0}AIAlarm(DeptID,MachineID,CheckTime,AlarmType,DataID,AlarmPicture1,AlarmPicture2) VALUES(@DeptID,@MachineID,@CheckTime,@AlarmType,@DataID,@AlarmPicture1,@AlarmPicture2)", dbNameStr);
            return DbHelperSQL.ExecuteSql(sql,
                new SqlParameter("@DeptID", model.DeptID),
                new SqlParameter("@MachineID", model.MachineID),
                new SqlParameter("@CheckTime", model.CheckTime),
                new SqlParameter("@AlarmType", (object)model.AlarmType ?? ""),
                new SqlParameter("@DataID", (object)model.DataID ?? ""),
                new SqlParameter("@AlarmPicture1", (object)model.AlarmPicture1 ?? ""),
                new SqlParameter("@AlarmPicture2", (object)model.AlarmPicture2 ?? ""));
        }
    }
}

namespace DAL.BRINEZA
{
    /// <summary>爱博 (BRINEZA) and MegVii box alarms go into the same AIAlarm table.</summary>
    public class AIAlarm : DAL.YSAI.AIAlarm
    {
    }
}
