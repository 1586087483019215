/*
 * Tests the face-lock integration against a local lock-cloud server that listens on the port of
 * the FaceLockUrl setting and is shared by the whole class through a fixture. Helpers turn a test
 * device into a lock, queue machine commands and read an employee's key rows. The tests cover
 * callback pushes into the running program and timer rounds that bind locks and register, move or
 * delete keys. They also cover direct lock calls, callback decryption, an unknown device and a
 * refused token.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BLL.FaceLock;
using DBUtility;
using KSDataSync.Sys;
using Model.FaceLock;
using Newtonsoft.Json;
using Peers;
using Xunit;

namespace BLL.Tests
{
    public class FaceLockTests : IClassFixture<FaceLockTests.Cloud>
    {
        /// <summary>The face-lock cloud stand-in at the settings' address.</summary>
        public class Cloud : IDisposable
        {
            public readonly FaceLockCloud Stub;
            /// <summary>
            /// Both values come from the app settings; the lock calls send them as the cloud URL
            /// and the authorization value.
            /// </summary>
            public static readonly string Url = ConfigurationManager.AppSettings["FaceLockUrl"];
            public static readonly string Basic = ConfigurationManager.AppSettings["FaceLockToken"];

            /// <summary>
            /// Built once for the test class: it ensures the database exists, then starts
            /// FaceLockCloud on the URL's port with the configured Basic value. Dispose stops it
            /// after the last test.
            /// </summary>
            public Cloud()
            {
                TestDb.Ensure();
                Stub = new FaceLockCloud(new Uri(Url).Port, Basic);
            }

            public void Dispose() { Stub.Dispose(); }
        }

        private readonly FaceLockCloud cloud;

        public FaceLockTests(Cloud c) { cloud = c.Stub; }

        private static string Lock(string sn)
        {
            var mac = TestDb.Device(sn);
            // The devType change and the Setcache reload make this device one that the lock rounds
            // and lock calls below act on.
            DbHelperSQL.ExecuteSql("UPDATE [E1001].dbo.Machines SET devType=94 WHERE ID=@id", new SqlParameter("@id", mac.ID));
            Locks.Setcache();
            return sn;
        }

        private static void Command(string sn, int command, int empId)
        {
            // A new command row has OperSing 0, as the token test reads back. A round sets it to 1
            // once the command has been carried out.
            DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,CommandNum,EmpID) VALUES(@sn,@c,@e)", new SqlParameter("@sn", sn), new SqlParameter("@c", command), new SqlParameter("@e", empId));
        }

        private static object[] Keys(int empId)
        {
            // Each row becomes machine_sn:isstate:IC in insertion order. One comparison can then
            // show which lock holds a key, whether it is active (1) or removed (-1), and its key
            // code.
            return TestDb.Rows("SELECT machine_sn,isstate,IC FROM [E1001].dbo.MachineEmp WHERE EmpID=@e ORDER BY ID", new SqlParameter("@e", empId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => (object)(r[0] + ":" + r[1] + ":" + r[2])).ToArray();
        }

        [Fact]
        public void PushIsStoredOnceThroughTheRunningProgram()
        {
            Lock("FL-P1");
            // createTime is sent as a number but is expected back as the string "1700000000", and
            // the whole JSON body is stored unchanged in Content.
            string json = JsonConvert.SerializeObject(new { msgType = 1809, msgid = "m-1", deviceCode = "FL-P1", createTime = 1700000000, content = new { userFlag = 5, openType = 1 } });
            // ProgramProcess runs the program that serves FaceLock.ashx on port 18000. The same
            // push is posted twice and both replies succeed, yet only one BackMachine row may
            // exist for that device and message id.
            using (new ProgramProcess())
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                Assert.Equal("{\"result\":true,\"msg\":\"\"}", wc.UploadString("http://127.0.0.1:18000/FaceLock.ashx", json));
                Assert.Equal("{\"result\":true,\"msg\":\"\"}", wc.UploadString("http://127.0.0.1:18000/FaceLock.ashx", json));
            }
            var rows = TestDb.Rows("SELECT MsyTypeID,MsyTypeName,CreateTime,Content FROM [E1001].dbo.BackMachine WHERE DeviceCode='FL-P1' AND MsgId='m-1'");
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal(new object[] { 1809, "开门记录信息", "1700000000", json }, rows.Rows[0].ItemArray);
        }

        [Fact]
        public void RoundsBindLocksRegisterMoveAndDeleteKeys()
        {
            string a = Lock("FL-A"), b = Lock("FL-B");
            int emp = TestDb.Employee(TestDb.Tenant, "FL001", "锁一"), other = TestDb.Employee(TestDb.Tenant, "FL002", "锁二");
            // The employee has two photos. The older one is backdated 30 days, so the registered
            // key must carry the newer path as its KeyInfo.
            DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.RsEmpPhoto(EmpID,PhotoPath) VALUES(@e,'/photo/FL001.jpg'),(@e,'/photo/FL001-old.jpg')", new SqlParameter("@e", emp));
            DbHelperSQL.ExecuteSql("UPDATE [E1001].dbo.RsEmpPhoto SET ModifyTime=DATEADD(day,-30,GETDATE()) WHERE PhotoPath='/photo/FL001-old.jpg'");
            Command(a, 105, emp);
            Command(b, 105, other);
            // The first round binds both locks with DeptId 1 and sets bindinglock. It also
            // registers emp on FL-A and other on FL-B.
            Jobs.FaceLockRound();
            Assert.Equal("1", cloud.Locks[a].DeptId);
            Assert.Equal(2, TestDb.Rows("SELECT 1 FROM [E1001].dbo.Machines WHERE machine_sn IN ('FL-A','FL-B') AND bindinglock='是'").Rows.Count);
            var key = cloud.Locks[a].Keys.Single();
            Assert.Equal(new object[] { emp, "/photo/FL001.jpg" }, new object[] { key.UserFlag, key.KeyInfo });
            Assert.Equal(new object[] { "FL-A:1:" + key.KeyCode }, Keys(emp));

            // Command 105 for emp on FL-B moves the key: the next round deletes it from FL-A,
            // marks that row -1 and registers it on FL-B. Command 106 removes other's key from
            // FL-B.
            Command(b, 105, emp);
            Command(b, 106, other);
            Locks.Setcache();
            Jobs.FaceLockRound();
            Assert.Empty(cloud.Locks[a].Keys);
            var moved = cloud.Locks[b].Keys.Single();
            Assert.Equal(emp, moved.UserFlag);
            Assert.Equal(new object[] { "FL-A:-1:" + key.KeyCode, "FL-B:1:" + moved.KeyCode }, Keys(emp));
            Assert.Equal("FL-B:-1", Keys(other)[0].ToString().Substring(0, 7));
            var done = TestDb.Rows("SELECT OperSing,remark FROM [E1001].dbo.MachineOperComm WHERE machine_sn IN ('FL-A','FL-B') ORDER BY ID");
            Assert.All(done.Rows.Cast<System.Data.DataRow>(), r => Assert.Equal(1, r["OperSing"]));
            // In ID order the fourth command is the 106 delete, whose remark must begin with the
            // delete-success text.
            Assert.StartsWith("删除钥匙成功", done.Rows[3]["remark"].ToString());
        }

        [Fact]
        public void KeyMoveWhoseDeleteTheOldLockRefusesKeepsTheOldKeyActive()
        {
            string a = Lock("FL-RA"), b = Lock("FL-RB"), msg = "";
            int emp = TestDb.Employee(TestDb.Tenant, "FL004", "锁四");
            // The key really is registered on FL-RA, so the cloud holds it under a code of its own
            // choosing.
            Locks.BindLock(a, Cloud.Url, "1", Cloud.Basic, ref msg);
            Locks.RegKey(a, Cloud.Url, new RegBody { userFlag = emp, keyInfo = "" }, Cloud.Basic, ref msg);
            // the database knows the key on FL-RA by a code the lock does not have, so the lock refuses its delete
            DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.MachineEmp(machine_sn,EmpID,Kaoqinhao,IC,isstate,AddTime) VALUES(@sn,@e,'FL004','77',1,DATEADD(day,-1,GETDATE()))", new SqlParameter("@sn", a), new SqlParameter("@e", emp));
            Command(b, 105, emp);
            Jobs.FaceLockRound();
            // Because FL-RA refuses the delete, it keeps its key and the code-77 row stays active
            // at isstate 1. FL-RB still gets its new key.
            Assert.Single(cloud.Locks[a].Keys);
            Assert.Equal(new object[] { "FL-RA:1:77", "FL-RB:1:" + cloud.Locks[b].Keys.Single().KeyCode }, Keys(emp));
        }

        [Fact]
        public void LockCallsChangeTheKeyAndTheLockInTheCloud()
        {
            string sn = Lock("FL-C"), msg = "";
            Locks.BindLock(sn, Cloud.Url, "1", Cloud.Basic, ref msg);
            // RegKey returns the code the cloud assigned, and the update, validity and enable
            // calls that follow address the key by it. msg stays empty only while every call
            // succeeds.
            int keyCode = Locks.RegKey(sn, Cloud.Url, new RegBody { userFlag = 7, keyInfo = "a" }, Cloud.Basic, ref msg).keyCode;
            Locks.UpdKey(sn, Cloud.Url, new UpdBody { keyCode = keyCode, keyInfo = "b" }, Cloud.Basic, ref msg);
            Locks.UpdZq(sn, Cloud.Url, new UpdZqBody { keyCode = keyCode, startTime = "2024-01-01 00:00:00", endTime = "2024-12-31 23:59:59" }, Cloud.Basic, ref msg);
            Locks.StartStop(sn, Cloud.Url, new StartStopBody { keyCode = keyCode, enable = false }, Cloud.Basic, ref msg);
            Assert.Equal("", msg);
            var key = cloud.Locks[sn].Keys.Single();
            Assert.Equal(new object[] { "b", "2024-01-01 00:00:00", "2024-12-31 23:59:59", false }, new object[] { key.KeyInfo, key.StartTime, key.EndTime, key.Enabled });

            // With the key disabled, remote unlock is refused and msg carries the refusal text.
            // msg is reset afterwards because the later checks expect it empty.
            Locks.RemUnLock(sn, Cloud.Url, new RemUnLockBody { userFlag = 7 }, Cloud.Basic, ref msg);
            Assert.Equal("无开锁权限", msg);
            msg = "";
            Locks.StartStop(sn, Cloud.Url, new StartStopBody { keyCode = keyCode, enable = true }, Cloud.Basic, ref msg);
            // After re-enabling, the unlock returns the same key code, and the cloud records a
            // single unlock for user flag 7.
            Assert.Equal(keyCode, Locks.RemUnLock(sn, Cloud.Url, new RemUnLockBody { userFlag = 7 }, Cloud.Basic, ref msg).keyCode);
            Locks.Attribute(sn, Cloud.Url, new Model.FaceLock.Attribute { name = "volume", value = "3" }, Cloud.Basic, ref msg);
            QdsData pw = Locks.QdsPassword(sn, Cloud.Url, new QdsPassword { startTime = "2024-05-01 08:00:00", endTime = "2024-05-01 18:00:00" }, Cloud.Basic, ref msg);
            Assert.Equal("", msg);
            Assert.Equal(new[] { 7 }, cloud.Locks[sn].Unlocks);
            Assert.Equal("3", cloud.Locks[sn].Attributes["volume"]);
            Assert.Equal(new object[] { cloud.Locks[sn].Passwords.Single(), "2024-05-01 08:00:00" }, new object[] { pw.password, pw.startTime });
        }

        [Fact]
        public void DecryptReadsAMessageInTheCallbackFormat()
        {
            // A 32-byte AES key is built from multiples of 7. Its first 16 bytes also serve as the
            // IV, and decrypt has to read back what is encrypted this way.
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)(i * 7)).ToArray();
            byte[] msg = Encoding.UTF8.GetBytes("{\"deviceCode\":\"锁1\"}"), corp = Encoding.UTF8.GetBytes("corp1");
            // The plain text is 16 zero bytes, then the message length as 4 big-endian bytes
            // (reversed from BitConverter's little-endian output), then the UTF-8 message, then
            // the corp id. Here that is 16 + 4 + 21 + 5 = 46 bytes.
            byte[] plain = new byte[16].Concat(Enumerable.Reverse(BitConverter.GetBytes(msg.Length))).Concat(msg).Concat(corp).ToArray();
            // Padding fills up to the next multiple of 32 with bytes equal to the pad count; a
            // length already on a boundary gets a whole 32. For 46 bytes, pad = 32 - 14 = 18,
            // giving 64 bytes.
            int pad = 32 - plain.Length % 32;
            plain = plain.Concat(Enumerable.Repeat((byte)pad, pad)).ToArray();
            using (Aes aes = Aes.Create())
            {
                // Padding is None because the block was padded by hand above.
                aes.Key = key; aes.IV = key.Take(16).ToArray(); aes.Padding = PaddingMode.None;
                string text = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                Assert.Equal("{\"deviceCode\":\"锁1\"}", new Test().decrypt(text, Convert.ToBase64String(key)));
            }
        }

        [Fact]
        public void PushOfAnUnknownLockIsRefusedAndItsSerialRecorded()
        {
            // BackMachine is called directly here, without the running program.
            string msg = new Locks().BackMachine(new MachineBack { msgType = 1000, msgid = "m-2", deviceCode = "FL-NONE" }, "{}");
            Assert.Equal("设备不存在", msg);
            // The unknown serial is recorded in dbo.Machines_sn of the default database, while no
            // BackMachine row is written for it in the tenant.
            Assert.Equal(1, TestDb.Rows("SELECT 1 FROM dbo.Machines_sn WHERE machine_sn='FL-NONE'").Rows.Count);
            Assert.Equal(0, TestDb.Rows("SELECT 1 FROM [E1001].dbo.BackMachine WHERE DeviceCode='FL-NONE'").Rows.Count);
        }

        [Fact]
        public void TokenFailureLeavesTheLockUnboundAndItsKeysPending()
        {
            string sn = Lock("FL-T"), msg = "";
            Command(sn, 105, TestDb.Employee(TestDb.Tenant, "FL003", "锁三"));
            // SetTask runs a round with a wrong Basic value. The cloud refuses it, so no lock is
            // bound and the queued command stays at OperSing 0.
            new TaskLock().SetTask(Cloud.Url, "1", "Basic wrong", "4");
            Assert.False(cloud.Locks.ContainsKey(sn));
            Assert.Equal(0, TestDb.Rows("SELECT OperSing FROM [E1001].dbo.MachineOperComm WHERE machine_sn='FL-T'").Rows[0][0]);
            // When called directly with the wrong value, BindLock throws TimeoutException and
            // leaves a message containing the 401 status.
            Assert.Throws<TimeoutException>(() => Locks.BindLock(sn, Cloud.Url, "1", "Basic wrong", ref msg));
            Assert.Contains("401", msg);
        }
    }
}
