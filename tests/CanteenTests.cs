/*
 * Exercises the canteen terminal protocol over HTTP against the program started by the
 * ProgramProcess fixture. Requests are posted as JSON to ObmebexCy.ashx on port 18000, and the
 * replies and the cyCard and cyBill rows are checked. Each test builds a terminal (a device of use
 * 11 plus a cyDEVICE row) and cards, then calls Ask with an api name. Amounts go out in fen while
 * Balance reads yuan, so 1000 fen is 10 yuan. The constructor seeds one lunch period and four card
 * classes when none exist yet, and every test relies on those rows.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DBUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BLL.Tests
{
    public class CanteenTests : IClassFixture<ProgramProcess>
    {
        /// <summary>
        /// Serializes the request as UTF-8 JSON without a proxy and parses the reply as a JObject;
        /// a reply that is not a JSON object makes the parse throw.
        /// </summary>
        private static JObject Post(object request)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
            {
                return JObject.Parse(wc.UploadString("http://127.0.0.1:18000/ObmebexCy.ashx", JsonConvert.SerializeObject(request)));
            }
        }

        /// <summary>
        /// Noon lies inside the seeded lunch period 11:00–13:59:59, so purchases made at it are
        /// billed to meal C002.
        /// </summary>
        private static readonly DateTime Noon = DateTime.Today.AddHours(12);

        public CanteenTests()
        {
            // xUnit builds a new instance for each test, so this guard seeds only while cyCanCi is
            // empty; the card classes are inserted in the same pass.
            if (TestDb.Rows("SELECT ID FROM [E1001].dbo.cyCanCi").Rows.Count > 0) return;
            Exec("INSERT INTO [E1001].dbo.cyCanCi(XH,Name,KSSJ,JSSJ) VALUES('C002',N'午餐','11:00:00','13:59:59')");
            // 1 plain, 2 八折, 3 not allowed on the terminal, 4 午餐 10 元 and 6 元 from the second purchase on
            Exec("INSERT INTO [E1001].dbo.cyCardClass(ID) VALUES(1); INSERT INTO [E1001].dbo.cyCardClass(ID,zk) VALUES(2,8); INSERT INTO [E1001].dbo.cyCardClass(ID) VALUES(3);"
                + "INSERT INTO [E1001].dbo.cyCardClass(ID,dje2,dje2Gs) VALUES(4,10,N'[如果]([消费次数][大于等于]2){6}[否则]{10}')");
        }

        private static void Exec(string sql, params SqlParameter[] p) { DbHelperSQL.ExecuteSql(sql, p); }

        /// <summary>
        /// The cyDEVICE groups '1,2,4' list the card classes the terminal takes; class 3 is left
        /// out, and the refusal test expects 卡类无消费权限 for it.
        /// </summary>
        private static string Terminal(string sn)
        {
            int jh = TestDb.Device(sn, devTypeUse: "11").ID;
            Exec("INSERT INTO [E1001].dbo.cyDEVICE(JH,machine_sn,admin_pwd,groups) VALUES(@jh,@sn,'pwd','1,2,4')", new SqlParameter("@jh", jh), new SqlParameter("@sn", sn));
            return sn;
        }

        /// <summary>
        /// YE holds the starting balance in yuan and BZYE is zero; the EmpId is returned as text,
        /// which the tests pass as pay_code.
        /// </summary>
        private static string Card(string kaoqinhao, int cardClass, decimal ye)
        {
            int emp = TestDb.Employee(TestDb.Tenant, kaoqinhao, "食客" + kaoqinhao);
            Exec("INSERT INTO [E1001].dbo.cyCard(CardName,Empid,YE,BZYE,CardLevel) VALUES(@k,@e,@ye,0,@l)",
                new SqlParameter("@k", "K" + kaoqinhao), new SqlParameter("@e", emp), new SqlParameter("@ye", ye), new SqlParameter("@l", cardClass));
            return emp.ToString();
        }

        private static decimal Balance(string empid)
        {
            // Sums YE and BZYE, so results are in yuan; for example, 100 minus an 8-yuan purchase
            // reads 92.
            return Convert.ToDecimal(DbHelperSQL.GetSingle("SELECT YE+BZYE FROM [E1001].dbo.cyCard WHERE Empid=@e", new SqlParameter("@e", int.Parse(empid))));
        }

        private static JObject Ask(string sn, string api, string payCode, int fen, DateTime at, string tradeId = "", DateTime? signed = null)
        {
            // at sets the request time and the transaction_id "T" plus that timestamp; signed,
            // which defaults to at, sets sign_time separately so a request can be signed earlier
            // than it is sent.
            string ts = Util.GetTimeStamp(at), signTs = Util.GetTimeStamp(signed ?? at);
            return Post(new
            {
                api, serialno = sn, time = ts, noncestr = "12345678", sign = "", transaction_id = "T" + ts, version = "5.0", wallet_consume_mode = 0,
                @params = new { pay_code = payCode, amount = fen.ToString(), trade_id = tradeId, consume_mode = 0, like_id = 0, pay_mode = 0, sign_time = signTs }
            });
        }

        [Fact]
        public void TerminalGetsBalancePurchaseTopUpAndTotals()
        {
            string sn = Terminal("CY-25"), emp = Card("CY001", 2, 100m);
            // 100 yuan on the card is reported as balance 10000, in fen.
            Assert.Equal(10000, (int)Ask(sn, "infoquery", emp, 0, Noon)["result"][0]["balance"]);

            // Class 2 has zk 8, so a 1000-fen purchase is charged 800 fen and leaves 100 − 8 = 92
            // yuan.
            JObject buy = Ask(sn, "posonline", emp, 1000, Noon, "P-1");
            Assert.Equal("0", (string)buy["result_code"]);
            Assert.Equal(800, (int)buy["result"][0]["consume_money"]);
            Assert.Equal(92m, Balance(emp));
            Assert.Equal("C002", TestDb.Rows("SELECT cc FROM [E1001].dbo.cyBill WHERE out_trade_id='P-1'").Rows[0]["cc"]);

            // The top-up reports 500 fen, yet Balance still reads 92 afterwards.
            JObject topUp = Ask(sn, "rechargeonline", emp, 500, Noon);
            Assert.Equal("0", (string)topUp["result_code"]);
            Assert.Equal(500, (int)topUp["result"][0]["consume_money"]);
            Assert.Equal(92m, Balance(emp));

            var lines = Ask(sn, "sumonline", emp, 0, Noon)["msg"].Select(m => (string)m["line"]).ToList();
            Assert.Contains("本设备消费次数汇总:1次", lines);
            Assert.Contains(lines, l => l.StartsWith("本设备消费金额汇总:8"));
        }

        [Fact]
        public void HeartbeatRecordsAreBookedOnceAndAcknowledged()
        {
            string sn = Terminal("CY-26"), emp = Card("CY002", 1, 50m), ts = Util.GetTimeStamp(Noon);
            var beat = new
            {
                api = "heartbeat", serialno = sn, transaction_id = "H1", wallet_consume_mode = "0",
                records = new object[] {
                    new { id = 1, emp_id = "CY002", order_type = 0, consume_money = 500, start_time = ts, out_trade_id = "HB-1", result_code = "1" },
                    new { id = 2, emp_id = "CY002", order_type = 1, consume_money = 1000, start_time = Util.GetTimeStamp(Noon.AddMinutes(1)), admin_recharge = "", result_code = "0" },
                    new { id = 3, emp_id = "CY002", order_type = 1, consume_money = 500, start_time = Util.GetTimeStamp(Noon.AddMinutes(2)), result_code = "0" } }
            };
            // The identical heartbeat goes out twice; each reply acknowledges ids 1, 2 and 3 and
            // the balance stays at 60, and cyBill ends with three rows, so the repeat books
            // nothing new.
            for (int i = 0; i < 2; i++)
            {
                JObject reply = Post(beat);
                Assert.Equal(new[] { 1, 2, 3 }, reply["records"].Select(r => (int)r["id"]));
                Assert.Equal(60m, Balance(emp));
            }
            Assert.Equal(3, TestDb.Rows("SELECT ID FROM [E1001].dbo.cyBill WHERE Empid=@e", new SqlParameter("@e", int.Parse(emp))).Rows.Count);
        }

        [Fact]
        public void SecondMealIsPricedByTheFormula()
        {
            string sn = Terminal("CY-27"), emp = Card("CY003", 4, 100m);
            // Class 4 disregards the 100 fen requested: the first purchase costs 1000 fen, and the
            // second, counted by the formula as purchase two, costs 600; 100 − 10 − 6 = 84 yuan.
            Assert.Equal(1000, (int)Ask(sn, "posonline", emp, 100, Noon, "F-1")["result"][0]["consume_money"]);
            Assert.Equal(600, (int)Ask(sn, "posonline", emp, 100, Noon.AddMinutes(1), "F-2")["result"][0]["consume_money"]);
            Assert.Equal(84m, Balance(emp));
            // Given the same formula with 6.5 in place of 6, ValidGsText returns 6.
            Assert.Equal(6, BLL.ObmebexCy.cyJYGS.ValidGsText("[如果]([消费次数][大于等于]2){6.5}[否则]{10}"));
        }

        [Fact]
        public void PurchaseIsRefusedForLowBalanceCardClassAndOutsideMeals()
        {
            string sn = Terminal("CY-R");
            // The cards are 3 yuan facing a 5-yuan request, class 3 (left out of the terminal's
            // groups), and a funded class-1 card used at times outside the meal.
            string poor = Card("CY004", 1, 3m), barred = Card("CY005", 3, 100m), late = Card("CY006", 1, 100m);
            Assert.Equal("余额不足", (string)Ask(sn, "posonline", poor, 500, Noon, "R-1")["result_msg"]);
            Assert.Equal("卡类无消费权限", (string)Ask(sn, "posonline", barred, 500, Noon, "R-2")["result_msg"]);
            JObject outside = Ask(sn, "posonline", late, 500, DateTime.Today.AddHours(16), "R-3");
            Assert.Equal("1", (string)outside["result_code"]);
            Assert.Equal("未在餐次时间", (string)outside["result_msg"]);
            // The request time of 11:00 is inside the period, but sign_time is two seconds
            // earlier, 10:59:58, and the purchase is still refused; only the signing time differs
            // from an accepted request.
            JObject signedEarly = Ask(sn, "posonline", late, 500, DateTime.Today.AddHours(11), "R-4", DateTime.Today.AddHours(11).AddSeconds(-2));
            Assert.Equal(new[] { "1", "未在餐次时间" }, new[] { (string)signedEarly["result_code"], (string)signedEarly["result_msg"] });
            // The refused purchases leave the balances as they were.
            Assert.Equal(3m, Balance(poor));
            Assert.Equal(100m, Balance(late));
        }
    }
}
