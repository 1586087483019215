using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;

namespace DAL.ObmebexCy
{
    /// <summary>
    /// 数据访问类: cyBill (账单; cyBill1Days the recent ones), cyBill_Mac (消费机原始记录), cyBC (报餐)
    /// and the procedures P_CyBillSm_Valid and P_CyBillSm
    /// </summary>
    public class cyBill
    {
        private readonly string dbName;

        public cyBill(string _dbName)
        {
            dbName = _dbName;
        }

        private string P { get { return cache.DBPrefix(dbName); } }

        private int Count(string sql, params SqlParameter[] parameters)
        {
            return Convert.ToInt32(DbHelperSQL.GetSingle(string.Format(sql, P), parameters));
        }

        /// <summary>今日汇总: rows DataType, n, je for this device's purchases and for each bill type of the day.</summary>
        public DataTable GetSum(string sn)
        {
            return DbHelperSQL.Query(string.Format(@"SELECT N'设备汇总' AS DataType,COUNT(*) AS n,ISNULL(SUM(je),0) AS je FROM {0}cyBill WHERE type=1 AND machine_sn=@sn AND rq>=@d AND rq<@d1
UNION ALL SELECT CASE type WHEN 1 THEN N'今日汇总' WHEN 3 THEN N'今日充值' WHEN 4 THEN N'今日账户退款' WHEN 5 THEN N'消餐退款' WHEN 7 THEN N'扣错退款' WHEN 8 THEN N'今日发卡' END,
COUNT(*),SUM(je) FROM {0}cyBill WHERE rq>=@d AND rq<@d1 GROUP BY type", P),
                new SqlParameter("@sn", sn ?? ""), new SqlParameter("@d", DateTime.Today), new SqlParameter("@d1", DateTime.Today.AddDays(1))).Tables[0];
        }

        /// <summary>报餐预扣金额 of the employee's meal cc on the day ("yyyy-MM-dd").</summary>
        public decimal GenYK(int empid, string cc, string bcjcRq)
        {
            return Convert.ToDecimal(DbHelperSQL.GetSingle(string.Format("SELECT ISNULL(SUM(je),0) FROM {0}cyBC WHERE EmpID=@e AND cc=@cc AND bcrq=@d", P),
                new SqlParameter("@e", empid), new SqlParameter("@cc", cc ?? ""), new SqlParameter("@d", bcjcRq ?? "")));
        }

        public bool HasBC(int empid, string cc, string bcjcRq)
        {
            return Count("SELECT COUNT(*) FROM {0}cyBC WHERE EmpID=@e AND cc=@cc AND bcrq=@d",
                new SqlParameter("@e", empid), new SqlParameter("@cc", cc ?? ""), new SqlParameter("@d", bcjcRq ?? "")) > 0;
        }

        /// <summary>The employee's purchases in meal cc on the day ("yyyy-MM-dd").</summary>
        public int HasFeeRecordInt(int empid, string cc, string bcjcRq)
        {
            DateTime d = DateTime.Parse(bcjcRq);
            return Count("SELECT COUNT(*) FROM {0}cyBill1Days WHERE Empid=@e AND cc=@cc AND type=1 AND rq>=@d AND rq<@d1",
                new SqlParameter("@e", empid), new SqlParameter("@cc", cc ?? ""), new SqlParameter("@d", d), new SqlParameter("@d1", d.AddDays(1)));
        }

        public bool HasFeeRecord(int empid, string cc, string bcjcRq)
        {
            return HasFeeRecordInt(empid, cc, bcjcRq) > 0;
        }

        /// <summary>Runs P_CyBillSm_Valid: 0 allowed, else the status (1 余额不足 .. 12 五分钟内重复补助).</summary>
        public int P_CyBillSm_Valid(string cardName, decimal fee, string macID, int type, int payType, int macStream, DateTime jyrq, int czyID)
        {
            int rows;
            return DbHelperSQL.RunProcedure(P + "P_CyBillSm_Valid", new IDataParameter[] {
                new SqlParameter("@CardName", cardName ?? ""), new SqlParameter("@Fee", fee), new SqlParameter("@MacID", macID ?? ""),
                new SqlParameter("@Type", type), new SqlParameter("@PayType", payType), new SqlParameter("@MacStream", macStream),
                new SqlParameter("@Jyrq", jyrq), new SqlParameter("@CzyID", czyID) }, out rows);
        }

        /// <summary>Keeps a record as the terminal sent it.</summary>
        public int AddCyBill_Mac(string emp_id, decimal je, int fen, string sn, int order_type, int recId, DateTime jyrq, bool online, string out_trade_id)
        {
            return DbHelperSQL.ExecuteSql(string.Format("INSERT INTO {0}cyBill_Mac(emp_id,je,fen,machine_sn,order_type,recId,rq,online,out_trade_id) VALUES(@e,@je,@fen,@sn,@ot,@r,@rq,@on,@o)", P),
                new SqlParameter("@e", emp_id ?? ""), new SqlParameter("@je", je), new SqlParameter("@fen", fen), new SqlParameter("@sn", sn ?? ""),
                new SqlParameter("@ot", order_type), new SqlParameter("@r", recId), new SqlParameter("@rq", jyrq), new SqlParameter("@on", online),
                new SqlParameter("@o", out_trade_id ?? ""));
        }

        /// <summary>A recent bill of the employee with this trade number (never for an empty one).</summary>
        public bool HasSameRec(int empid, string out_trade_id)
        {
            return !string.IsNullOrEmpty(out_trade_id) && Count("SELECT COUNT(*) FROM {0}cyBill1Days WHERE Empid=@e AND out_trade_id=@o",
                new SqlParameter("@e", empid), new SqlParameter("@o", out_trade_id)) > 0;
        }

        /// <summary>A recent bill of the employee at this time ("yyyy-MM-dd HH:mm:ss") from the same device and record.</summary>
        public bool HasSameRec(int empid, string jyrq, int macId, int recId)
        {
            return Count("SELECT COUNT(*) FROM {0}cyBill1Days a JOIN {0}Machines m ON m.machine_sn=a.machine_sn WHERE a.Empid=@e AND a.rq=@rq AND m.ID=@m AND a.recId=@r",
                new SqlParameter("@e", empid), new SqlParameter("@rq", DateTime.Parse(jyrq)), new SqlParameter("@m", macId), new SqlParameter("@r", recId)) > 0;
        }

        /// <summary>Any bill of the employee with this trade number (never for an empty one).</summary>
        public bool HasSameRecOut2Days(int empid, string out_trade_id)
        {
            return !string.IsNullOrEmpty(out_trade_id) && Count("SELECT COUNT(*) FROM {0}cyBill WHERE Empid=@e AND out_trade_id=@o",
                new SqlParameter("@e", empid), new SqlParameter("@o", out_trade_id)) > 0;
        }

        /// <summary>Runs P_CyBillSm, which books the bill: 0 booked, else P_CyBillSm_Valid's status.</summary>
        public int P_CyBillSm(string cardName, decimal fee, string macID, int type, int wallet, int recId, DateTime jyrq, string isonline, string out_trade_id, int czyID)
        {
            int rows;
            return DbHelperSQL.RunProcedure(P + "P_CyBillSm", new IDataParameter[] {
                new SqlParameter("@CardName", cardName ?? ""), new SqlParameter("@Fee", fee), new SqlParameter("@MacID", macID ?? ""),
                new SqlParameter("@Type", type), new SqlParameter("@Wallet", wallet), new SqlParameter("@RecId", recId), new SqlParameter("@Jyrq", jyrq),
                new SqlParameter("@IsOnline", isonline ?? ""), new SqlParameter("@OutTradeId", out_trade_id ?? ""), new SqlParameter("@CzyID", czyID) }, out rows);
        }
    }
}
