/*
 * Keeps each visitor's photos keyed by ID number. AddOrUpdate sends one IF EXISTS batch that
 * either updates the row for that number or inserts a new one, so the number never gets a second
 * row through this method.
 */
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: FKUserDetail (访客证件照), one row per ID number
    /// </summary>
    public partial class FKUserDetail
    {
        /// <summary>
        /// The other part of this partial class uses this database name for its lookups;
        /// AddOrUpdate takes its table prefix from the model instead.
        /// </summary>
        private readonly string dbName;

        public FKUserDetail()
        {
        }

        public FKUserDetail(string _dbName)
        {
            this.dbName = _dbName;
        }

        /// <summary>
        /// Stores the visitor's photos under model.dbName ("[db].dbo."), replacing the row of the
        /// same ID number.
        /// </summary>
        public int AddOrUpdate(Model.FKUserDetail model)
        {
            // IsBlack is written only on insert, so an update keeps the blacklist flag the row
            // already has, and Shenfenzheng itself never changes.
            string sql = string.Format(@"IF EXISTS(SELECT 1 FROM {0}FKUserDetail WHERE Shenfenzheng=@Shenfenzheng)
 UPDATE {0}FKUserDetail SET Name=@Name,ImageUrl=@ImageUrl,ImageZJUrl=@ImageZJUrl,AddTime=@AddTime,Remark=@Remark WHERE Shenfenzheng=@Shenfenzheng
 ELSE
 INSERT INTO {0}FKUserDetail(Shenfenzheng,Name,ImageUrl,ImageZJUrl,AddTime,Remark,IsBlack) VALUES(@Shenfenzheng,@Name,@ImageUrl,@ImageZJUrl,@AddTime,@Remark,@IsBlack)", model.dbName);
            // Null text fields become "", while Shenfenzheng and AddTime are passed unchanged.
            return DbHelperSQL.ExecuteSql(sql,
                new SqlParameter("@Shenfenzheng", model.Shenfenzheng),
                new SqlParameter("@Name", (object)model.Name ?? ""),
                new SqlParameter("@ImageUrl", (object)model.ImageUrl ?? ""),
                new SqlParameter("@ImageZJUrl", (object)model.ImageZJUrl ?? ""),
                new SqlParameter("@AddTime", model.AddTime),
                new SqlParameter("@Remark", (object)model.Remark ?? ""),
                new SqlParameter("@IsBlack", model.IsBlack));
        }
    }
}
