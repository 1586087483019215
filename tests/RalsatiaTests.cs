/*
 * Plays Ralsatia terminals against the program's JSON websocket on port 8445. Each message carries
 * method, req_id and params with the DeviceId; replies to the program's commands add result and
 * errMsg. Commands inserted into MachineOperComm are handed out in answer to heartBeat, with
 * req_id set to the command ID. The terminal's message with that req_id closes the command, after
 * which the tests read the tenant tables. Ask sends a message and takes the next queued message as
 * its answer, waiting at most 15 s.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace BLL.Tests
{
    /// <summary>Ralsatia terminals talking to the running program over its websocket (WSRalsatiaPort).</summary>
    public class RalsatiaTests : IClassFixture<ProgramProcess>
    {
        /// <summary>
        /// The shared fixture only waits for the HTTP port, so each test instance also waits for
        /// the websocket port before connecting.
        /// </summary>
        public RalsatiaTests(ProgramProcess program)
        {
            program.WaitFor(8445);
        }

        /// <summary>
        /// Full cycle for one device: registering stores the edition, a heartBeat hands out the
        /// pending add-person command, and the device fetches the person by ID and acknowledges
        /// with result 0. An uploaded record then lands in attendance.
        /// </summary>
        [Fact]
        public void TerminalRegistersGetsAPersonToAddAndItsRecordsLand()
        {
            TestDb.Device("RS-1");
            TestDb.Employee(TestDb.Tenant, "RS001", "孙一");
            int comid = Command("RS-1", 105, "RS001");
            using (var t = new Terminal("RS-1"))
            {
                var reg = t.Ask("registerDevice", 1, new { ProdType = "FR", ProdName = "R1", DeviceVersion = "2.0", DeviceVerDate = "2024-01-02" });
                Assert.Equal(0, (int)reg["result"]);
                // The registration reply carries the server time in Unix milliseconds, which must
                // lie within the last minute.
                Assert.InRange((long)reg["params"]["Timestamp"], DateTimeOffset.Now.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.Now.ToUnixTimeMilliseconds());
                // The edition joins ProdType, ProdName, DeviceVersion and DeviceVerDate with dots,
                // the date without its dashes; FR, R1 and 2.0 give FR.R1.2.0 followed by the date
                // digits.
                Assert.Equal("FR.R1.2.0.20240102", TestDb.Rows("SELECT edition FROM [E1001].dbo.Machines WHERE machine_sn='RS-1'").Rows[0][0]);

                // Here the heartBeat is answered with the pending command rather than a heartBeat
                // echo.
                var cmd = t.Ask("heartBeat", 2);
                Assert.Equal("pushChangePersons", (string)cmd["method"]);
                Assert.Equal(comid, (int)cmd["req_id"]);
                Assert.Equal("RS001", (string)cmd["params"]["PersonIDs"][0]);
                var person = t.Ask("getPersonsById", 3, new { Persons = new[] { new { PersonID = "RS001" } } });
                Assert.Equal("孙一", (string)person["params"]["Persons"][0]["PersonName"]);
                // Result 0 acknowledges the command. No answer is awaited for it: the next
                // heartBeat must come back as a plain heartBeat, after which OperSing is read as 1
                // without polling.
                t.Send("pushChangePersons", comid, new { Progress = 100 }, 0);
                Assert.Equal("heartBeat", (string)t.Ask("heartBeat", 4)["method"]);
                Assert.Equal(1, Row(comid)["OperSing"]);

                // RecordTime is Unix seconds as text, two minutes ago.
                string time = DateTimeOffset.Now.AddMinutes(-2).ToUnixTimeSeconds().ToString();
                var up = t.Ask("uploadRecords", 5, new { Records = new[] { new { RecordTime = time, PersonName = "孙一", PersonID = "RS001", RecordPicture = TestDb.Jpeg() } } });
                Assert.Equal(0, (int)up["result"]);
            }
            Assert.Equal(1, TestDb.Rows("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='RS-1' AND BadgeNumber='RS001'").Rows.Count);
        }

        /// <summary>
        /// A serial without a Machines row still gets result 0 for registration and upload. It is
        /// only recorded in Machines_sn of the main database, and no attendance row is stored.
        /// </summary>
        [Fact]
        public void UnknownTerminalIsAnsweredButOnlyItsSerialIsKept()
        {
            using (var t = new Terminal("RS-X"))
            {
                Assert.Equal(0, (int)t.Ask("registerDevice", 1, new { ProdType = "FR", ProdName = "R1", DeviceVersion = "2.0", DeviceVerDate = "2024-01-02" })["result"]);
                Assert.Equal(0, (int)t.Ask("uploadRecords", 2, new { Records = new[] { new { RecordTime = "2024-01-02 08:00:00", PersonID = "RS009" } } })["result"]);
            }
            Assert.Equal(1, TestDb.Rows("SELECT 1 FROM dbo.Machines_sn WHERE machine_sn='RS-X'").Rows.Count);
            Assert.Equal(0, TestDb.Rows("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='RS-X'").Rows.Count);
        }

        /// <summary>
        /// The record has no RecordTime, so it cannot be stored, and the reply's result must be
        /// non-zero.
        /// </summary>
        [Fact]
        public void ARecordThatCannotBeSavedIsNotAcknowledged()
        {
            TestDb.Device("RS-3");
            using (var t = new Terminal("RS-3"))
                Assert.NotEqual(0, (int)t.Ask("uploadRecords", 1, new { Records = new[] { new { PersonName = "孙三", PersonID = "RS003" } } })["result"]);
        }

        /// <summary>
        /// Two commands for one device go out one per heartBeat, the restart (114) first although
        /// it was inserted later. A failed restart is stored as -100 with errMsg as remark. The
        /// person-list reply (133) stores each ID in MachineEmp and the count in usercount.
        /// </summary>
        [Fact]
        public void FailedRestartIsMarkedAndThePersonListIsStored()
        {
            TestDb.Device("RS-2");
            int list = Command("RS-2", 133, null);
            int reboot = Command("RS-2", 114, null);
            using (var t = new Terminal("RS-2"))
            {
                var cmd = t.Ask("heartBeat", 1);
                Assert.Equal("pushRebootDevice", (string)cmd["method"]);
                Assert.Equal(reboot, (int)cmd["req_id"]);
                // Result 1 marks failure, and the errMsg text becomes the remark.
                t.Send("pushRebootDevice", reboot, null, 1, "设备忙");
                cmd = t.Ask("heartBeat", 2);
                Assert.Equal("pushGetAllPersonID", (string)cmd["method"]);
                // The reply to command 133 carries its command ID as req_id, with two IDs and a
                // matching count.
                t.Send("pushGetAllPersonID", list, new { PersonIDCount = 2, PersonIDs = new[] { "P1", "P2" } }, 0);
                Assert.Equal("heartBeat", (string)t.Ask("heartBeat", 3)["method"]);
            }
            Assert.Equal(-100, Row(reboot)["OperSing"]);
            Assert.Equal("设备忙", Row(reboot)["remark"]);
            Assert.Equal(1, Row(list)["OperSing"]);
            Assert.Equal(2, TestDb.Rows("SELECT 1 FROM [E1001].dbo.MachineEmp WHERE machine_sn='RS-2' AND Kaoqinhao IN ('P1','P2')").Rows.Count);
            Assert.Equal(2, TestDb.Rows("SELECT usercount FROM [E1001].dbo.Machines WHERE machine_sn='RS-2'").Rows[0][0]);
        }

        private static int Command(string sn, int num, string kaoqinhao)
        {
            // A null Kaoqinhao is passed as DBNull.Value so ADO.NET sends SQL NULL.
            return Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,CommandNum,Kaoqinhao) VALUES(@sn,@n,@k); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@sn", sn), new SqlParameter("@n", num), new SqlParameter("@k", (object)kaoqinhao ?? DBNull.Value)));
        }

        private static System.Data.DataRow Row(int comid)
        {
            return TestDb.Rows("SELECT OperSing,remark FROM [E1001].dbo.MachineOperComm WHERE ID=@id", new SqlParameter("@id", comid)).Rows[0];
        }

        /// <summary>The terminal: connects as ws://.../api?sn=, sends {method, req_id, params{DeviceId,..}[, result, errMsg]}.</summary>
        private class Terminal : IDisposable
        {
            private readonly string sn;
            private readonly WebSocket ws;
            private readonly BlockingCollection<string> replies = new BlockingCollection<string>();

            public Terminal(string sn)
            {
                this.sn = sn;
                ws = new WebSocket("ws://127.0.0.1:8445/api?sn=" + sn);
                ws.OnMessage += (s, e) => replies.Add(e.Data);
                ws.Connect();
            }

            public void Send(string method, int reqId, object parameters = null, int? result = null, string errMsg = "Success")
            {
                // An anonymous parameters object becomes params; DeviceId is always set to this
                // terminal's serial.
                JObject p = parameters == null ? new JObject() : JObject.FromObject(parameters);
                p["DeviceId"] = sn;
                JObject m = new JObject { ["method"] = method, ["req_id"] = reqId, ["params"] = p };
                // Result and errMsg are added only for replies to the server's commands; errMsg
                // defaults to Success.
                if (result != null) { m["result"] = result; m["errMsg"] = errMsg; }
                ws.Send(m.ToString());
            }

            public JObject Ask(string method, int reqId, object parameters = null)
            {
                Send(method, reqId, parameters);
                string reply;
                // The next queued message is taken as the answer; for heartBeat it may be a
                // command rather than an echo.
                Assert.True(replies.TryTake(out reply, 15000), method + " got no reply");
                return JObject.Parse(reply);
            }

            public void Dispose()
            {
                ((IDisposable)ws).Dispose();
            }
        }
    }
}
