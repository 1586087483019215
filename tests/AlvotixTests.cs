/*
 * Drives the running program's two Alvotix WebSocket servers, on ports 8443 and 8440, with a fake
 * terminal. Each terminal registers its sn as an E1001 device, waits until the port accepts TCP,
 * and then sends commands that carry an openSecret from Uti.getOpenSecret. Each reply is taken
 * from a queue that OnMessage fills. The main test follows register, subscribe_group with the
 * returned token, ping (which delivers a queued door command) and scan_qrcode with an employee
 * card.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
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
    /// <summary>Terminals on the two Alvotix servers of the running program, each a device of E1001.</summary>
    public class AlvotixTests : IClassFixture<ProgramProcess>
    {
        /// <summary>A terminal (a new device sn) connected to the server on this port.</summary>
        private sealed class Terminal : IDisposable
        {
            private readonly WebSocket ws;
            /// <summary>
            /// Collects every incoming message. Call takes the oldest one as its reply, so each
            /// call has to be answered before the next is sent.
            /// </summary>
            public readonly BlockingCollection<string> replies = new BlockingCollection<string>();
            public readonly string Sn;

            public Terminal(int port, string sn)
            {
                Sn = sn;
                TestDb.Device(sn);
                // Retries the TCP connect every 100 ms. The filter catches failures for i 0 to 99,
                // so the 101st failed attempt (after about 10 s) throws out of the constructor.
                for (int i = 0; ; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) when (i < 100) { Thread.Sleep(100); }
                }
                ws = new WebSocket("ws://127.0.0.1:" + port + "/");
                ws.OnMessage += (s, e) => replies.Add(e.Data);
                ws.Connect();
            }

            public JObject Call(string cmd, object body = null, string sign = null)
            {
                var secret = Uti.getOpenSecret(Sn, cmd);
                // Replacing the computed sign lets a test send a request whose signature must be
                // refused. req_id is "r-"+cmd so the echoed header can be checked.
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
            using (var t = new Terminal(port, "AV-" + port))
            {
                TestDb.Employee(TestDb.Tenant, "AV" + port, "澎思" + port, card: "7700" + port);
                // Queues command 201 for this device. The first ping is then expected to come back
                // as an open_door command, with the row marked OperSing 1.
                DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,CommandNum) VALUES(@sn,201)", new SqlParameter("@sn", t.Sn));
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
                // A second ping finds no queued command and gets an ordinary errcode 0 reply.
                Assert.Equal(0, (int)t.Call("ping")["errcode"]);

                // The QR code is the employee's card number, so the scan is expected to open the
                // relay and write an attendance row under the employee's badge.
                var scan = t.Call("scan_qrcode", new { qrcode = "7700" + port });
                Assert.Equal("1", (string)scan["body"]["isOpenRelay"]);
                Assert.Equal("验证成功", (string)scan["body"]["ttsModContent"]);
                Assert.Equal(1, TestDb.Rows("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn=@sn AND BadgeNumber=@k",
                    new SqlParameter("@sn", t.Sn), new SqlParameter("@k", "AV" + port)).Rows.Count);
            }
        }

        [Fact]
        public void FleckAnswersOnlyTheTerminalThatAsked()
        {
            // Two terminals share the 8440 server. Only b sends a request, and a must receive
            // nothing within one second.
            using (var a = new Terminal(8440, "AV-FA"))
            using (var b = new Terminal(8440, "AV-FB"))
            {
                Assert.Equal(0, (int)b.Call("register")["errcode"]);
                string got;
                Assert.False(a.replies.TryTake(out got, 1000), "the other terminal got " + got);
            }
        }

        [Fact]
        public void BadSignIsRefusedAndAnUnknownCardDoesNotOpen()
        {
            using (var t = new Terminal(8443, "AV-ERR"))
            {
                // With a bad sign, registration is expected to return InvalidSign and no token.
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
