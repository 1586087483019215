/*
 * Inserts verification records into MachineYzList, with either the base columns or the base plus
 * health-service columns. Both paths go through Insert, which builds the column list, the
 * parameter names and the values from one comma-separated list by reflection on
 * Model.MachineYzList.
 */
using System;
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: MachineYzList (核验记录) of the device's database
    /// </summary>
    public class MachineYzList
    {
        private readonly Model.LTPCache mac;

        public MachineYzList(Model.LTPCache _mac)
        {
            this.mac = _mac;
        }

        /// <summary>
        /// Each name must exactly match a public property of Model.MachineYzList, because Insert
        /// reads the value through GetProperty by that name.
        /// </summary>
        private const string Columns = "YzType,CheckTime,Shenfenzheng,Name,JKM,temperature,EmpID,DeptID,machine_sn,MachineID,InSchool,AllowOpen,IsBlack,CompareResult,EmpPhoto,EmpPhotoNow";
        /// <summary>
        /// Starts with a comma so it can be appended directly to Columns.
        /// </summary>
        private const string HSColumns = ",guoKangCodeAddr,guoKangCodeDate,region,szAreaCode,szVersion,nucleicAcidOrgan,nucleicAcidTime,nucleicAcidTest,vaccineStatus";

        public int Add(Model.MachineYzList model)
        {
            return Insert(model, Columns);
        }

        /// <summary>With the health-service fields (核酸, 疫苗).</summary>
        public int AddHS(Model.MachineYzList model)
        {
            return Insert(model, Columns + HSColumns);
        }

        private int Insert(Model.MachineYzList model, string columns)
        {
            string[] names = columns.Split(',');
            // For columns "YzType,CheckTime" the statement ends in "(YzType,CheckTime)
            // VALUES(@YzType,@CheckTime)". This class uses mac.DBNameStr as the prefix, not
            // cache.DBPrefix.
            string sql = string.Format("INSERT INTO {0}MachineYzList({1}) VALUES(@{2})", mac.DBNameStr, columns, string.Join(",@", names));
            SqlParameter[] parameters = new SqlParameter[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                object value = typeof(Model.MachineYzList).GetProperty(names[i]).GetValue(model, null);
                // A null property becomes DBNull, so the column gets SQL NULL rather than the ""
                // the other data classes use.
                parameters[i] = new SqlParameter("@" + names[i], value ?? DBNull.Value);
            }
            return DbHelperSQL.ExecuteSql(sql, parameters);
        }
    }
}
