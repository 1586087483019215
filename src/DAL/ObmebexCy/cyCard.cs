/*
 * Finds one consumption card with its holder's employee fields, by employee ID, attendance number
 * or card name. All three lookups go through Select, which joins cyCard to EmpInfo in the database
 * named at construction and maps the first row with ToModel, a reflection helper that cyCardClass
 * and cyDEVICE also use.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using DBUtility;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: cyCard (消费卡) with the holder's EmpInfo
    /// </summary>
    public class cyCard
    {
        private readonly string dbName;

        public cyCard(string _dbName)
        {
            dbName = _dbName;
        }

        /// <summary>The employee's card, null when none (flag: the callers pass 0).</summary>
        public Model.ObmebexCy.cyCard GetModelByEmpID(int empid, int flag)
        {
            return Select("c.Empid=@v", empid);
        }

        public Model.ObmebexCy.cyCard GetModelByKaoqinhao(string kaoqinhao, int flag)
        {
            // A null number is sent as "", which matches only an empty value, instead of becoming
            // DBNull in PrepareCommand.
            return Select("e.Kaoqinhao=@v", kaoqinhao ?? "");
        }

        public Model.ObmebexCy.cyCard GetModel(string cardName, int flag)
        {
            return Select("c.CardName=@v", cardName ?? "");
        }

        private Model.ObmebexCy.cyCard Select(string where, object value)
        {
            string p = cache.DBPrefix(dbName);
            // The inner join skips cards whose Empid has no EmpInfo row.
            DataTable dt = DbHelperSQL.Query("SELECT TOP 1 c.CardName,c.Empid,c.YE,c.BZYE,c.CardLevel,e.Kaoqinhao,e.Name,e.DeptID FROM " + p + "cyCard c JOIN "
                + p + "EmpInfo e ON e.EmpId=c.Empid WHERE " + where, new SqlParameter("@v", value)).Tables[0];
            return dt.Rows.Count == 0 ? null : ToModel<Model.ObmebexCy.cyCard>(dt.Rows[0]);
        }

        /// <summary>A model whose properties take the row's columns of the same names.</summary>
        internal static T ToModel<T>(DataRow row) where T : new()
        {
            T model = new T();
            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                if (row.Table.Columns.Contains(pi.Name) && !(row[pi.Name] is DBNull))
                {
                    // A Nullable property takes its underlying type, so an int column can fill an
                    // int? property; absent or NULL columns leave the default.
                    pi.SetValue(model, Convert.ChangeType(row[pi.Name], Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType));
                }
            }
            return model;
        }
    }
}
