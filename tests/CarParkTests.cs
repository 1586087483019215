/*
 * Tests car-park integration at three levels. The first runs against the running program: its
 * JiaShun TCP port and its Bisen HTTP endpoints. The second runs against a copy of that program
 * with command-table settings. The third runs in this process, against CpTcpServer and the
 * permission and history table classes. The CarPark helpers create parks, cars and their
 * tb_iocar_emp rows in tenant E1001, open a simulated JiaShunPark connection, and poll with Until,
 * because the server's effects on the database and on the simulated park arrive asynchronously.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DBUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peers;
using Xunit;

namespace BLL.Tests
{
    /// <summary>Car parks through the running program: the JiaShun TCP server and the Bisen handler.</summary>
    public class CarParkProgramTests : IClassFixture<ProgramProcess>
    {
        public CarParkProgramTests()
        {
            // Each test instance makes sure park P1 exists; Park inserts it only when it is
            // missing.
            CarPark.Park("P1");
        }

        [Fact]
        public void CarParkIsAuthenticatedAndOnAHeartbeatGetsItsWhitelistWhileExpiredEntriesAreDeleted()
        {
            // A parkid is the park code and the enterprise code joined by a dash; the next test
            // shows that P9-C1001 (unknown park) and a bare P1 (no tenant part) are both refused.
            string parkid = "P1-C1001";
            // The owner is valid for a year with status 1 and fk 0; the visitor expired yesterday,
            // with status 0 and fk 1.
            int emp = CarPark.Car("车主甲", "闽A10001", parkid, DateTime.Today.AddYears(1), 1, 0);
            int gone = CarPark.Car("访客乙", "闽A10002", parkid, DateTime.Today.AddDays(-1), 0, 1);
            using (JiaShunPark park = CarPark.Connect(18010, parkid))
            {
                park.Send("checkKey");
                Assert.Equal("认证成功", (string)park.Next("checkKey", 10000)["message"]);
                CarPark.Heartbeat(park);
                // Polls for up to 30 s until UP_Status_chepai_1 is 1 for the owner and 0 for the
                // expired visitor; the owner's UP_Id_chepai_1 must then match the id the park
                // holds for that plate.
                Assert.True(CarPark.Until(() => (int)CarPark.Emp(emp)["UP_Status_chepai_1"] == 1 && (int)CarPark.Emp(gone)["UP_Status_chepai_1"] == 0, 30));
                Assert.Equal(park.Whitelist["闽A10001"], CarPark.Emp(emp)["UP_Id_chepai_1"]);
                Assert.False(park.Whitelist.ContainsKey("闽A10002"));
            }
        }

        [Fact]
        public void CheckKeyRefusesAnUnknownCarParkAndAParkIdWithoutTenant()
        {
            foreach (var c in new[] { new[] { "P9-C1001", "认证失败，无此车场" }, new[] { "P1", "认证失败，云模式账套有误" } })
            {
                using (JiaShunPark park = CarPark.Connect(18010, c[0]))
                {
                    park.Send("checkKey");
                    JObject reply = park.Next("checkKey", 10000);
                    Assert.Equal(1, (int)reply["result_code"]);
                    Assert.Equal(c[1], (string)reply["message"]);
                }
            }
        }

        [Fact]
        public void BisenEntryAndExitAreMergedIntoOneRowOnceEvenWhenRepeated()
        {
            // Entry and exit share plate and parkingId and are sent twice each, yet exactly one
            // row must result.
            var entry = new { data = new { id = "IN-1", inLaneId = 11, inTime = "2024-05-01 08:00:00", parkingId = "B1", plateNumber = "浙A88888", token = "tk" } };
            var exit = new { data = new { id = "OUT-1", outLaneId = 12, outTime = "2024-05-01 18:30:00", parkingId = "B1", plateNumber = "浙A88888", token = "tk" } };
            foreach (object e in new object[] { entry, entry, exit, exit })
            {
                // e == entry compares references, so both copies of entry go to carInBefore and
                // both of exit to carOutBefore.
                Assert.Equal(0, (int)Post(e == entry ? "carInBefore" : "carOutBefore", e)["code"]);
            }
            Assert.Equal(0, (int)Post("carInOutBeforePic", new { id = "OUT-1", picUrl = "http://127.0.0.1:8091/out.jpg" })["code"]);
            Assert.Equal("未找到该记录", (string)Post("carInOutBeforePic", new { id = "NONE", picUrl = "x" })["msg"]);
            DataTable rows = TestDb.Rows("SELECT * FROM [E1001].dbo.t_carInOutBefore WHERE plateNumber=N'浙A88888'");
            Assert.Equal(1, rows.Rows.Count);
            DataRow r = rows.Rows[0];
            // The single row joins IN-1 and OUT-1 with the exit time and picture; the gate URL is
            // BisenUrl plus the device path, and its JSON laneId is the exit lane, 12.
            Assert.Equal(new object[] { "IN-1", "OUT-1", new DateTime(2024, 5, 1, 18, 30, 0), "http://127.0.0.1:8091/out.jpg" }, new[] { r["inID"], r["outID"], r["outTime"], r["outPicUrl"] });
            Assert.Equal(Util.BisenUrl + "/insideOpen/api/device/gateControl", r["gateControlUrl"]);
            Assert.Equal("12", (string)JObject.Parse(r["gateControlJson"].ToString())["laneId"]);
        }

        private static JObject Post(string api, object body)
        {
            using (WebClient client = new WebClient { Encoding = System.Text.Encoding.UTF8, Proxy = null })
            {
                // Every call goes to /bisen/ plus the api name on port 18000, with code=C1001 in
                // the query string.
                return JObject.Parse(client.UploadString("http://127.0.0.1:18000/bisen/" + api + "?code=C1001", JsonConvert.SerializeObject(body)));
            }
        }
    }

    /// <summary>
    /// A second program, from a copy of the program's folder whose settings push from the command
    /// table (ChepaiUpType 2) on TCP port 18011 (HTTP 18001).
    /// </summary>
    public class CommandTableProgram : ProgramProcess
    {
        /// <summary>
        /// Copy runs while the base constructor arguments are evaluated, so the copied folder is
        /// ready before ProgramProcess starts from it with HTTP port 18001.
        /// </summary>
        public CommandTableProgram() : base(null, Copy(), 18001) { }

        private static string Copy()
        {
            TestDb.Ensure();
            string dir = Path.Combine(TestDb.Root, "data", "test-program-cmd");
            // Each file under Folder is copied to the same relative path under dir, creating
            // subfolders first and overwriting files left by an earlier run.
            foreach (string f in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dir + f.Substring(Folder.Length)));
                File.Copy(f, dir + f.Substring(Folder.Length), true);
            }
            string config = Path.Combine(dir, "Web.config");
            // String.Replace needs the exact attribute text; a setting written differently in
            // Web.config stays unchanged, and the copy then keeps that setting's original value.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"ChepaiUpType\" value=\"1\"", "\"ChepaiUpType\" value=\"2\"")
                .Replace("\"CpTcpPort\" value=\"18010\"", "\"CpTcpPort\" value=\"18011\"").Replace("\"HttpPort\" value=\"18000\"", "\"HttpPort\" value=\"18001\""));
            return dir;
        }
    }

    public class CarParkCommandTableTests : IClassFixture<CommandTableProgram>
    {
        [Fact]
        public void CommandTableModePushesEmployeesAndVisitorsAndTheRepliesCloseTheCommands()
        {
            int parkId = CarPark.Park("P2");
            string parkid = "P2-C1001";
            int emp = TestDb.Employee(TestDb.Tenant, "CP201", "车主丙");
            int vis = TestDb.Employee(TestDb.Tenant, "CP202", "访客丁", fk: 1);
            // Three commands: 101 for the employee's plate, 103 for the visitor's plate, and 101
            // for a visitor whose end date was yesterday.
            int add = Cmd(emp, "101", parkId, parkid, "闽B20001", null), del = Cmd(vis, "103", parkId, parkid, "闽B20002", null), late = Cmd(vis, "101", parkId, parkid, "闽B20003", DateTime.Today.AddDays(-1));
            // Reads OperSing and remark in that order, which is what the final assert compares
            // through ItemArray.
            Func<int, DataRow> cmd = id => TestDb.Rows("SELECT OperSing,remark FROM [E1001].dbo.tb_iocar_cmd WHERE ID=@id", new SqlParameter("@id", id)).Rows[0];
            using (JiaShunPark park = CarPark.Connect(18011, parkid))
            {
                CarPark.Heartbeat(park);
                // Waits up to 30 s for OperSing to be 1 for the add and -100 for both the delete
                // and the expired visitor.
                Assert.True(CarPark.Until(() => (int)cmd(add)["OperSing"] == 1 && (int)cmd(del)["OperSing"] == -100 && (int)cmd(late)["OperSing"] == -100, 30));
                JObject[] pushes = park.Received.ToArray();
                // Only pushes that carry a uuid count: the add arrives as whitelist_sync 3 and
                // then 1 for the same plate, the delete as visitor_sync 3, and the expired command
                // pushes nothing.
                Assert.Equal(new[] { "whitelist_sync 3 闽B20001", "whitelist_sync 1 闽B20001", "visitor_sync 3 闽B20002" },
                    pushes.Where(m => m["uuid"] != null).Select(m => m["service"] + " " + m["operate_type"] + " " + m["car_number"]));
                // The first uuid push carries the add command's ID.
                Assert.Equal(add.ToString(), (string)pushes.First(m => m["uuid"] != null)["uuid"]);
            }
            Assert.Equal("删除固定车失败,card_id 不存在", cmd(del)["remark"]);
            Assert.Equal(new object[] { -100, "访客时间已过" }, cmd(late).ItemArray);
        }

        private static int Cmd(int empId, string command, int parkId, string parkCode, string plate, DateTime? end)
        {
            // Inserts the command and returns SCOPE_IDENTITY as its ID; a null end goes out as
            // DBNull, so End_date stays NULL.
            return Convert.ToInt32(DbHelperSQL.GetSingle("INSERT INTO [E1001].dbo.tb_iocar_cmd(EmpID,CommandNum,park_id,park_code,Chepai,End_date) VALUES(@e,@c,@p,@pc,@n,@end); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@e", empId), new SqlParameter("@c", command), new SqlParameter("@p", parkId), new SqlParameter("@pc", parkCode), new SqlParameter("@n", plate), new SqlParameter("@end", (object)end ?? DBNull.Value)));
        }
    }

    /// <summary>The car-park tables and TCP server, in this process.</summary>
    public class CarParkTableTests
    {
        [Fact]
        public void ServerEmptiesTheSessionBufferOfEachMessageAndClosesAConnectionTheCarParkClosed()
        {
            TestDb.Ensure();
            CpTcpServer server = new CpTcpServer();
            // The in-process server listens on 18019, apart from the program's ports 18010 and
            // 18011.
            Assert.True(server.OpenServer(18019));
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", 18019) { ReceiveTimeout = 10000 })
            {
                // Sends a heartbeat for the unknown park P9-C1001; any reply of at least one byte
                // counts.
                byte[] beat = System.Text.Encoding.UTF8.GetBytes("{\"service\":\"heartbeat\",\"parkid\":\"P9-C1001\"}"), reply = new byte[4096];
                tcp.GetStream().Write(beat, 0, beat.Length);
                Assert.True(tcp.GetStream().Read(reply, 0, reply.Length) > 0);
                // Once the reply is read, the single session's m_Buffer must be empty within 5 s.
                Assert.True(CarPark.Until(() => server.dic_ClientSocket.Values.Single().m_Buffer.Count == 0, 5));
                // Only the sending side is shut down; a Read that returns 0 shows the server then
                // closed the connection.
                tcp.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
                Assert.Equal(0, tcp.GetStream().Read(reply, 0, reply.Length));
            }
        }

        [Fact]
        public void PermissionTableCallsAndSnapshotSavedForTheRecord()
        {
            TestDb.Ensure();
            tb_iocar_emp bll = new tb_iocar_emp();
            DateTime now = new DateTime(2024, 6, 1, 9, 0, 0);
            bll.Add(new Model.tb_iocar_emp { EmpID = 9001, ParkTypeIDS = "P1,P2", ParkTypeNames = "一号,二号", EndDate = now.AddYears(1), UpdateTime = now, XFTime = now });
            Model.tb_iocar_emp m = bll.GetModel(9001);
            m.Remark = "续费";
            // Exists, Update and UpdateStatus(1, "P2") must all return true; the reloaded row then
            // shows the new remark and Flag 1, and GetXFData("P2", "2024-05-01") returns that one
            // row.
            Assert.True(bll.Exists(9001) && bll.Update(m) && bll.UpdateStatus(1, "P2"));
            Assert.Equal(1, bll.GetXFData("P2", "2024-05-01").Rows.Count);
            m = bll.GetModelList("EmpID=9001").Single();
            Assert.Equal(new object[] { "续费", 1 }, new object[] { m.Remark, m.Flag });
            // Delete is given every field of the reloaded model; afterwards Exists must be false.
            Assert.True(bll.Delete(m.EmpID, m.ParkTypeIDS, m.ParkTypeNames, m.EndDate, m.Remark, m.UpdateTime, m.Flag, m.XFTime));
            Assert.False(bll.Exists(9001));

            // The history row uses WebSerId R7001-1 and the schema prefix "E1001.dbo.".
            tb_iocar_history.Instance.Add(new Model.tb_iocar_history { WebSerId = "R7001-1", ioTime = DateTime.Now, nodeflag = 0 }, "E1001.dbo.");
            string served = Path.Combine(TestDb.Root, "data", "test-carpark"), error = "", missing = "";
            // The snapshot is written inside the using, so it is served on port 8091 while AddPic
            // downloads it.
            using (new SnapshotServer(8091, served))
            {
                File.WriteAllBytes(Path.Combine(served, "snap.jpg"), Convert.FromBase64String(TestDb.Jpeg()));
                // AddPic for R7001 finds the row R7001-1 and leaves error empty; R7999 finds no
                // row and sets the message checked below.
                tb_iocar_history.Instance.AddPic("R7001", "P1", (int)Model.ParkingRecodeFlag.出口操作, "http://127.0.0.1:8091/snap.jpg", "E1001.dbo.", ref error);
                tb_iocar_history.Instance.AddPic("R7999", "P1", (int)Model.ParkingRecodeFlag.出口操作, "http://127.0.0.1:8091/snap.jpg", "E1001.dbo.", ref missing);
            }
            Assert.Equal("", error);
            Assert.Equal("图片上传失败，未找到该记录", missing);
            string url = TestDb.Rows("SELECT ImgUrl FROM [E1001].dbo.tb_iocar_history WHERE WebSerId='R7001-1'").Rows[0][0].ToString();
            // The stored path has the form \Resources\RsEmpPhoto\ParkingPhoto\park\today as
            // yyyy-MM-dd\park_id_0.jpg, here P1_R7001_0.jpg; the file is then looked for under
            // BSPath with backslashes turned into slashes.
            Assert.Equal("\\Resources\\RsEmpPhoto\\ParkingPhoto\\P1\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\P1_R7001_0.jpg", url);
            Assert.True(File.Exists(Util.BSPath + url.Replace('\\', '/')));
        }
    }

    /// <summary>Car-park data of tenant E1001 (Enterprise code C1001, parkid "code-C1001") and waits.</summary>
    public static class CarPark
    {
        /// <summary>The car park (AllCategory ParkType) with this code; its CategoryID.</summary>
        public static int Park(string code)
        {
            TestDb.Ensure();
            // Inserts the category only when the code is missing, then selects it, so repeated
            // calls return the same CategoryID.
            return Convert.ToInt32(DbHelperSQL.GetSingle("IF NOT EXISTS(SELECT 1 FROM [E1001].dbo.AllCategory WHERE CategoryCode=@c) INSERT INTO [E1001].dbo.AllCategory(CategoryCode,GroupName) VALUES(@c,'ParkType'); SELECT CategoryID FROM [E1001].dbo.AllCategory WHERE CategoryCode=@c",
                new SqlParameter("@c", code)));
        }

        /// <summary>A person with a plate allowed into the car park until end; its EmpId.</summary>
        public static int Car(string name, string plate, string parkid, DateTime end, int status, int fk)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // The plate also serves as the employee's Kaoqinhao; m15 is "同意" and m6 and m8 are
            // today's date.
            int id = TestDb.Employee(TestDb.Tenant, plate, name, fk: fk, m15: "同意", m6: today, m8: today);
            // Sets chepai_1 and Status on the employee and adds a tb_iocar_emp row with
            // ParkTypeIDS = parkid and EndDate = end.
            DbHelperSQL.ExecuteSql("UPDATE [E1001].dbo.EmpInfo SET chepai_1=@n,Status=@s WHERE EmpId=@e; INSERT INTO [E1001].dbo.tb_iocar_emp(EmpID,ParkTypeIDS,EndDate,UpdateTime) VALUES(@e,@p,@end,GETDATE())",
                new SqlParameter("@n", plate), new SqlParameter("@s", status), new SqlParameter("@e", id), new SqlParameter("@p", parkid), new SqlParameter("@end", end));
            return id;
        }

        public static DataRow Emp(int id)
        {
            // Rows[0] throws when no such employee exists; inside Until that simply counts as
            // false.
            return TestDb.Rows("SELECT * FROM [E1001].dbo.EmpInfo WHERE EmpId=@e", new SqlParameter("@e", id)).Rows[0];
        }

        /// <summary>A JiaShun car park connected to the program's port (waiting until it is open).</summary>
        public static JiaShunPark Connect(int port, string parkid)
        {
            JiaShunPark park = null;
            // The JiaShunPark constructor throws while the port is still closed; Until counts that
            // as false and retries for up to 60 s, and the assignment in the lambda keeps the
            // connection once one succeeds.
            Assert.True(Until(() => (park = new JiaShunPark(port, parkid)) != null, 60), "the program's car-park port is not open");
            return park;
        }

        /// <summary>Sends heartbeats until one is answered (the server answers one each 4 s).</summary>
        public static void Heartbeat(JiaShunPark park)
        {
            // Each try sends a heartbeat and waits up to 1000 ms for a message Next matches as
            // "checkKey", for 15 s in all.
            Assert.True(Until(() => { park.Send("heartbeat"); return park.Next("checkKey", 1000) != null; }, 15));
        }

        /// <summary>Polls the condition (exceptions count as false) for up to the seconds.</summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            // The sleep sits in the loop's increment, so it runs after each false or throwing try;
            // 30 seconds allows about 150 tries at 200 ms each.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception) { }
            }
            // Reached only once the deadline passes with no true result; callers assert on it.
            return false;
        }
    }
}
