/*
 * Drives the running program's MegVii websocket server on port 8444 by playing a terminal. Each
 * frame is an HTTP-style request or response prefixed by a number and '&'; in requests the server
 * sends, that number is the command's ID in MachineOperComm. A test inserts command rows, connects
 * and logs in a Terminal, and pings it so the server pushes the pending command. It then answers
 * the command and polls the database until the server's own thread stores OperSing and remark.
 * MegViiProgram starts the program once for the class and also waits for the websocket port.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace BLL.Tests
{
    /// <summary>The program run as a process, with its MegVii websocket server listening.</summary>
    public class MegViiProgram : ProgramProcess
    {
        /// <summary>
        /// The device serial is appended as the sn query value.
        /// </summary>
        public const string Url = "ws://127.0.0.1:8444/api/websocket?sn=";

        public MegViiProgram()
        {
            // The base constructor only waited for the HTTP port 18000; the websocket listener
            // opens on its own, so the fixture waits for 8444 before any test connects.
            WaitFor(8444);
        }
    }

    /// <summary>The tests play a MegVii terminal: HTTP messages in frames, prefixed "random&amp;".</summary>
    public class MegViiTests : IClassFixture<MegViiProgram>
    {
        /// <summary>
        /// One websocket connection. Every incoming text or binary frame is queued in arrival
        /// order, and Next and NextOrDone take from that queue.
        /// </summary>
        private sealed class Terminal : IDisposable
        {
            private readonly WebSocket ws;
            private readonly BlockingCollection<string> got = new BlockingCollection<string>();
            /// <summary>
            /// Earliest moment Ping may send. It is set after login and after each ping, so pings
            /// keep the server's spacing.
            /// </summary>
            private DateTime due;

            public Terminal(string sn)
            {
                ws = new WebSocket(MegViiProgram.Url + sn);
                ws.OnMessage += (s, e) => got.Add(e.IsBinary ? Encoding.UTF8.GetString(e.RawData) : e.Data);
                ws.Connect();
                // The number chosen by the terminal, 4711, must come back in the random reply, and
                // the login reply's session_id must be the lower-case MD5 of the serial.
                Assert.Contains("{\"random\":4711}", Call(4711, "POST /api/auth/random HTTP/1.1", "{\"serial_no\":\"" + sn + "\"}"));
                Assert.Contains("\"session_id\":\"" + DBUtility.Util.GetMD5LowerCode(sn) + "\"", Call(4711, "POST /api/auth/login HTTP/1.1", "{\"serial_no\":\"" + sn + "\",\"password\":\"p\"}"));
                // A ping right after login is expected to be answered with the literal
                // four-character frame below rather than a command; the 10.5 s set afterwards
                // keeps the first Ping past the 10 s spacing.
                ws.Ping("ping");
                Assert.Equal("\n\0\0\0", Next());
                due = DateTime.Now.AddSeconds(10.5);
            }

            public void Send(int random, string line, string json)
            {
                // The frame is the number, '&', the start line, fixed headers, a blank line and
                // the body. Content-Length is the character count of json, so an empty body gives
                // 0.
                ws.Send(random + "&" + line + "\r\nContent-Type:application/json\r\nConnection:keep-alive\r\nUser-Agent:MegVii\r\nContent-Length:" + json.Length + "\r\n\r\n" + json);
            }

            public string Call(int random, string line, string json)
            {
                Send(random, line, json);
                return Next();
            }

            public string Next()
            {
                string m;
                // Waits at most 10 s; a missing frame fails the test instead of blocking it.
                Assert.True(got.TryTake(out m, 10000), "the server did not answer");
                return m;
            }

            /// <summary>The server's next request, or null once the command has a result.</summary>
            public string NextOrDone(int comid)
            {
                string m = null;
                // Polls in 100 ms slices, at most 100 times, and stops when a frame arrives or
                // OperSing is no longer 0. A null result ends the caller's loop.
                for (int i = 0; i < 100 && m == null && State(comid) == 0; i++) got.TryTake(out m, 100);
                return m;
            }

            /// <summary>A ping once the server's spacing has passed (10 s between pings that fetch commands, 15 s after a command); the frame it answers.</summary>
            public string Ping()
            {
                // Sleeps off what remains of the spacing; for example, a Ping 3 s after login
                // waits about 7.5 s. The next ping is then held back 15.5 s.
                if (due > DateTime.Now) Thread.Sleep(due - DateTime.Now);
                due = DateTime.Now.AddSeconds(15.5);
                ws.Ping("ping");
                return Next();
            }

            public void Dispose() { ws.Close(); }
        }

        private static int Command(string sn, int num, int empId = 0)
        {
            // Inserts the command row and returns its identity, which the server's frames for this
            // command carry as their prefix.
            return Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,CommandNum,EmpID) VALUES(@sn,@n,@e); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@sn", sn), new SqlParameter("@n", num), new SqlParameter("@e", empId)));
        }

        private static int State(int comid)
        {
            // The cast requires the row to exist and OperSing to be a non-null int.
            return (int)DBUtility.DbHelperSQL.GetSingle("SELECT OperSing FROM [E1001].dbo.MachineOperComm WHERE ID=@id", new SqlParameter("@id", comid));
        }

        /// <summary>OperSing and remark once the command has a result (the server stores it on its own thread).</summary>
        private static object[] Result(int comid)
        {
            // Waits at most about 10 s while OperSing is 0 or 100, the values this loop treats as
            // unfinished, then reads OperSing and remark together.
            for (int i = 0; i < 100 && (State(comid) == 0 || State(comid) == 100); i++) Thread.Sleep(100);
            return TestDb.Rows("SELECT OperSing,remark FROM [E1001].dbo.MachineOperComm WHERE ID=@id", new SqlParameter("@id", comid)).Rows[0].ItemArray;
        }

        private static int Comid(string frame)
        {
            // The command ID is the text before the first '&'; for example, "57&POST ..." gives
            // 57.
            return int.Parse(frame.Substring(0, frame.IndexOf('&')));
        }

        private static JObject Body(string frame)
        {
            // The JSON body begins four characters past the first CRLF CRLF, which ends the
            // headers.
            return JObject.Parse(frame.Substring(frame.IndexOf("\r\n\r\n") + 4));
        }

        /// <summary>
        /// Adding a person (command 105): the first ping after login delivers the person, a 201
        /// reply closes the command with OperSing 1, and the device's person list gains the
        /// employee.
        /// </summary>
        [Fact]
        public void LoggedInTerminalGetsItsPendingPersonOnAPingAndTheResultIsStored()
        {
            TestDb.Device("KS-1");
            int emp = TestDb.Employee(TestDb.Tenant, "MV001", "旷视甲", "C9001");
            int comid = Command("KS-1", 105, emp);
            using (var t = new Terminal("KS-1"))
            {
                string frame = t.Ping();
                Assert.StartsWith(comid + "&POST /api/persons/item HTTP/1.1\r\n", frame);
                Assert.Equal("MV001", (string)Body(frame)["person_id"]);
                Assert.Equal("旷视甲", (string)Body(frame)["person_name"]);
                t.Send(comid, "HTTP/1.1 201 Created", "");
                Assert.Equal(new object[] { 1, "执行成功" }, Result(comid));
            }
            var emps = TestDb.Rows("SELECT EmpID FROM [E1001].dbo.MachineEmp WHERE machine_sn='KS-1' AND Kaoqinhao='MV001'");
            Assert.Equal(emp, emps.Rows.Cast<System.Data.DataRow>().Single()["EmpID"]);
        }

        /// <summary>
        /// Command 102 pages the terminal's records. The terminal answers each requested offset
        /// with at most two records and the total of three; for example, offset 0 returns MV201 and
        /// MV202, and offset 2 returns MV203.
        /// </summary>
        [Fact]
        public void RecordsArePagedFromTheTerminalIntoAttendance()
        {
            TestDb.Device("KS-2");
            int comid = Command("KS-2", 102);
            string[] people = { "MV201", "MV202", "MV203" };
            DateTime dt = DateTime.Now.AddHours(-1);
            using (var t = new Terminal("KS-2"))
            {
                // The first request comes from the ping and later ones from NextOrDone, until it
                // returns null because the command has a result or nothing arrived.
                for (string frame = t.Ping(); frame != null; frame = t.NextOrDone(comid))
                {
                    Assert.Contains("&POST /api/passes/query HTTP/1.1", frame);
                    Assert.Equal(comid, Comid(frame));
                    int offset = (int)Body(frame)["offset"];
                    // Each record gets the same timestamp, one hour before now, with its UTC
                    // offset.
                    var data = people.Skip(offset).Take(2).Select(p => new JObject { ["timestamp"] = dt.ToString("yyyy-MM-ddTHH:mm:sszzz"), ["person_name"] = p, ["person_code"] = p });
                    string page = new JObject { ["data"] = new JArray(data), ["paging"] = new JObject { ["offset"] = offset, ["total"] = people.Length } }.ToString(Newtonsoft.Json.Formatting.None);
                    t.Send(comid, "HTTP/1.1 200 OK", page);
                }
                Assert.Equal(new object[] { 1, "执行成功" }, Result(comid));
            }
            var rows = TestDb.Rows("SELECT BadgeNumber FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='KS-2' ORDER BY BadgeNumber");
            // Each of the three people must end up as exactly one attendance row for the device.
            Assert.Equal(people, rows.Rows.Cast<System.Data.DataRow>().Select(r => r["BadgeNumber"].ToString()));
        }

        /// <summary>
        /// A 404 on a delete (106) stores -100 with the terminal's detail as remark. A 400 with
        /// error code 34 on an add makes the server send a PUT for the same person, which the
        /// terminal acknowledges by echoing the body.
        /// </summary>
        [Fact]
        public void AFailedCommandKeepsTheTerminalsErrorAndAnExistingPersonIsUpdated()
        {
            TestDb.Device("KS-3");
            TestDb.Device("KS-4");
            int del = Command("KS-3", 106, TestDb.Employee(TestDb.Tenant, "MV302", "旷视丁"));
            int add = Command("KS-4", 105, TestDb.Employee(TestDb.Tenant, "MV401", "旷视丙"));
            // Two terminals are logged in at once, and each ping must bring only its own device's
            // command.
            using (var t3 = new Terminal("KS-3"))
            using (var t4 = new Terminal("KS-4"))
            {
                string frame = t3.Ping();
                Assert.StartsWith(del + "&DELETE /api/persons/item/MV302 HTTP/1.1\r\n", frame);
                t3.Send(del, "HTTP/1.1 404 Not Found", "{\"errors\":[{\"error_code\":20,\"detail\":\"person not found\"}]}");
                Assert.Equal(new object[] { -100, "person not found" }, Result(del));

                Assert.Equal(add, Comid(t4.Ping()));
                frame = t4.Call(add, "HTTP/1.1 400 Bad Request", "{\"errors\":[{\"error_code\":34,\"detail\":\"person exists\"}]}");
                Assert.StartsWith(add + "&PUT /api/persons/item/MV401 HTTP/1.1\r\n", frame);
                t4.Send(add, "HTTP/1.1 200 OK", Body(frame).ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal(new object[] { 1, "执行成功" }, Result(add));
            }
            // The update leaves exactly one person row for MV401 on KS-4.
            Assert.Equal(1, TestDb.Rows("SELECT 1 FROM [E1001].dbo.MachineEmp WHERE machine_sn='KS-4' AND Kaoqinhao='MV401'").Rows.Count);
        }
    }
}
