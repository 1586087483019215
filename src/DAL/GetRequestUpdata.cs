using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    public partial class GetRequest
    {
        /// <summary>指令状态: sets OperSing, remark and OperTime of the device's command comid.</summary>
        public int Updata(int state, int comid, string remark)
        {
            return DbHelperSQL.ExecuteSql("UPDATE " + cache.DBPrefix(mac.DBName) + "MachineOperComm SET OperSing=@state,remark=@remark,OperTime=getdate() WHERE ID=@id",
                new SqlParameter("@state", state), new SqlParameter("@remark", remark ?? ""), new SqlParameter("@id", comid));
        }
    }
}
