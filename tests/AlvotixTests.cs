using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BLL.Alvotix;
using DBUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace BLL.Tests
{
    /// <summary>
    /// The running program (KSDataSync.exe) with its two Alvotix servers, and per server a device
    /// of tenant E1001 (registered through Enterprise and vv_machines), a pending open-door
    /// command and an employee whose card is the QR code.
    /// </summary>
    public class AlvotixProgram : IDisposable
    {
        private readonly Process program;

        public AlvotixProgram()
        {
            TestDb.Ensure();
            DbHelperSQL.ExecuteSql("IF NOT EXISTS(SELECT 8 FROM dbo.Enterprise WHERE DBName='E1001') INSERT INTO dbo.Enterprise(Code,DBName) VALUES('CE1001','E1001')");
            try { DbHelperSQL.ExecuteSql("CREATE VIEW vv_machines AS SELECT 'E1001' AS db_name, m.* FROM [E1001].dbo.Machines m"); }
            catch (SqlException) { } // made by another class
            foreach (string port in new[] { "8443", "8440" })
            {
                TestDb.Device("AV-" + port);
                TestDb.Employee(TestDb.Tenant, "AV" + port, "澎思" + port, card: "7700" + port);
                DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,CommandNum) VALUES(@sn,201)", new SqlParameter("@sn", "AV-" + port));
            }
            string exe = Path.Combine(TestDb.Root, "KSDataSync", "bin", "Debug", "net48", "KSDataSync.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            program = Process.Start(psi);
            foreach (int port in new[] { 8443, 8440 })
            {
                for (int i = 0; ; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) when (i < 300 && !program.HasExited) { Thread.Sleep(200); }
                }
            }
        }

        public void Dispose()
        {
            if (!program.HasExited) program.Kill();
        }
    }

    public class AlvotixTests : IClassFixture<AlvotixProgram>
    {
        /// <summary>A terminal connected to the server on this port.</summary>
        private sealed class Terminal : IDisposable
        {
            private readonly WebSocket ws;
            private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
            public readonly string Sn;

            public Terminal(int port)
            {
                Sn = "AV-" + port;
                ws = new WebSocket("ws://127.0.0.1:" + port + "/");
                ws.OnMessage += (s, e) => replies.Add(e.Data);
                ws.Connect();
            }

            public JObject Call(string cmd, object body = null, string sign = null)
            {
                var secret = Uti.getOpenSecret(Sn, cmd);
                if (sign != null) secret.sign = sign;
                ws.Send(JsonConvert.SerializeObject(new { cmd, headers = new { req_id = "r-" + cmd }, openSecret = secret, body }));
                string reply;
                Assert.True(replies.TryTake(out reply, 10000), "no reply to " + cmd);
                return JObject.Parse(reply);
            }

            public void Dispose() { ((IDisposable)ws).Dispose(); }
        }

        [Theory]
        [InlineData(8443)]
        [InlineData(8440)]
        public void TerminalRegistersReceivesTheOpenDoorCommandAndOpensWithItsQrCode(int port)
        {
            using (var t = new Terminal(port))
            {
                var reg = t.Call("register");
                Assert.Equal(0, (int)reg["errcode"]);
                Assert.Equal("r-register", (string)reg["headers"]["req_id"]);
                Assert.Equal(Util.YFEncode(t.Sn), (string)reg["body"]["token"]);
                Assert.Equal(0, (int)t.Call("subscribe_group", new { token = (string)reg["body"]["token"] })["errcode"]);

                var ping = t.Call("ping");
                Assert.Equal("open_door", (string)ping["cmd"]);
                Assert.True(Uti.checkSecret(ping["openSecret"].ToObject<Model.Alvotix.RegisterResult.OpenSecret>(), "open_door"));
                var com = TestDb.Rows("SELECT OperSing,remark FROM [E1001].dbo.MachineOperComm WHERE machine_sn=@sn", new SqlParameter("@sn", t.Sn)).Rows[0];
                Assert.Equal(1, com["OperSing"]);
                Assert.Equal("WebSocket执行成功", com["remark"]);
                Assert.Equal(0, (int)t.Call("ping")["errcode"]);

                var scan = t.Call("scan_qrcode", new { qrcode = "7700" + port });
                Assert.Equal("1", (string)scan["body"]["isOpenRelay"]);
                Assert.Equal("验证成功", (string)scan["body"]["ttsModContent"]);
                Assert.Equal(1, TestDb.Rows("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn=@sn AND BadgeNumber=@k",
                    new SqlParameter("@sn", t.Sn), new SqlParameter("@k", "AV" + port)).Rows.Count);
            }
        }

        [Fact]
        public void BadSignIsRefusedAndAnUnknownCardDoesNotOpen()
        {
            using (var t = new Terminal(8443))
            {
                var reg = t.Call("register", sign: "bad");
                Assert.Equal((int)Model.Alvotix.CallBack.EnuCode.InvalidSign, (int)reg["errcode"]);
                Assert.Null((string)reg["body"]["token"]);

                var scan = t.Call("scan_qrcode", new { qrcode = "99999999" });
                Assert.Equal((int)Model.Alvotix.CallBack.EnuCode.OperateFail, (int)scan["errcode"]);
                Assert.Equal("0", (string)scan["body"]["isOpenRelay"]);
                Assert.Equal("二维码不存在", (string)scan["body"]["ttsModContent"]);
            }
        }
    }
}
