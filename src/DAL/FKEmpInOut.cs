/*
 * Writes one visitor entry or exit record into FKEmpInOut of the database named by the cache entry
 * given to the constructor, binding each model field as its own parameter.
 */
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: FKEmpInOut (访客进出记录) of the device's database
    /// </summary>
    public class FKEmpInOut
    {
        private readonly Model.LTPCache mac;

        public FKEmpInOut(Model.LTPCache _mac)
        {
            this.mac = _mac;
        }

        public int Add(Model.FKEmpInOut model)
        {
            // The @inout parameter fills the recordInOrOut column; the other parameters share
            // their column's name.
            string sql = "INSERT INTO " + cache.DBPrefix(mac.DBName) + "FKEmpInOut(EmpID,Kaoqinhao,Checktime,recordInOrOut,MachineID,EveryDay,addtime,temperature,JKM,Photopath,Photoname)"
                + " VALUES(@EmpID,@Kaoqinhao,@Checktime,@inout,@MachineID,@EveryDay,@addtime,@temperature,@JKM,@Photopath,@Photoname)";
            // Null strings are stored as "". An addtime before the year 1900, such as an unset
            // DateTime (year 1), is replaced by the current time. The method returns what
            // DbHelperSQL.ExecuteSql returns.
            return DbHelperSQL.ExecuteSql(sql,
                new SqlParameter("@EmpID", model.EmpID),
                new SqlParameter("@Kaoqinhao", (object)model.Kaoqinhao ?? ""),
                new SqlParameter("@Checktime", model.Checktime),
                new SqlParameter("@inout", model.inout),
                new SqlParameter("@MachineID", model.MachineID),
                new SqlParameter("@EveryDay", model.EveryDay),
                new SqlParameter("@addtime", model.addtime.Year < 1900 ? System.DateTime.Now : model.addtime),
                new SqlParameter("@temperature", model.temperature),
                new SqlParameter("@JKM", model.JKM),
                new SqlParameter("@Photopath", (object)model.Photopath ?? ""),
                new SqlParameter("@Photoname", (object)model.Photoname ?? ""));
        }
    }
}
