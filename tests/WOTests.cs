/*
 * Runs the WO sync and door rounds of Jobs inside the test process against a local WOCloud on the
 * port of the WOUrl setting, with E1001 set up as the tenant. Each test inserts devices, people
 * with photos and MachineOperComm commands, then runs a round through Round. Round first expires
 * the cached token and the cached tenant and device data, and clears YunModelLock.hasSetYFUrl. The
 * tests then check the rows the round changed and what the cloud recorded in Devices, Persons,
 * Authorised, Webhooks and Calls. Commands finish on threads of their own, so results are read
 * through Closed.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using BLL.WO;
using DBUtility;
using KSDataSync.Sys;
using Peers;
using Xunit;

namespace BLL.Tests
{
    /// <summary>The WO cloud rounds (Jobs.WOTask, Jobs.WOOpenDoor) against the stand-in cloud.</summary>
    public class WOTests
    {
        /// <summary>
        /// A first sync registers the device in state 1 with its alias as tag, leaves UP_Status_WO
        /// 0 on device and employee, and stores the cloud's person key in UP_GuID_WO. The photo is
        /// the first face, and tenant 1's webhook is the yf_Url1 setting.
        /// </summary>
        [Fact]
        public void SyncRoundBringsANewDeviceAndAPersonWithPhotoToTheCloud()
        {
            using (WOCloud cloud = Cloud())
            {
                Tenant(1, "1");
                Device("WO-SYNC-00001");
                string photo = TestDb.Jpeg();
                int emp = Person("WO1001", "吴一", photo);
                Round(Jobs.WOTask);
                Assert.Equal(1, (int)cloud.Devices["WO-SYNC-00001"]["state"]);
                Assert.Equal("前门", (string)cloud.Devices["WO-SYNC-00001"]["tag"]);
                Assert.Equal(0, Row("SELECT UP_Status_WO FROM [E1001].dbo.Machines WHERE machine_sn='WO-SYNC-00001'")[0]);
                DataRow e = Row("SELECT UP_Status_WO,UP_GuID_WO FROM [E1001].dbo.EmpInfo WHERE EmpId=" + emp);
                Assert.Equal(0, e[0]);
                Assert.Equal("吴一", (string)cloud.Persons[(string)e[1]]["name"]);
                Assert.Equal(photo, (string)cloud.Persons[(string)e[1]]["faces"][0]["base64"]);
                Assert.Equal(ConfigurationManager.AppSettings["yf_Url1"], cloud.Webhooks["1"]);
            }
        }

        /// <summary>
        /// Command 105 puts the person on the device, and command 133 reads the device's persons
        /// back into MachineEmp with card, ID number and face flag. Both are handled in one round.
        /// </summary>
        [Fact]
        public void SyncRoundCarriesOutAPendingAddPersonCommandAndReadsTheDeviceBack()
        {
            using (WOCloud cloud = Cloud())
            {
                Tenant(1, "1");
                int mac = Device("WO-CMD-000001");
                int emp = Person("WO2001", "吴二", TestDb.Jpeg(), card: "7788", idNumber: "350102199001010011");
                int add = Command(mac, "WO-CMD-000001", 105, emp, DateTime.Now);
                int list = Command(mac, "WO-CMD-000001", 133, emp, DateTime.Now);
                Round(Jobs.WOTask);
                Assert.Equal(1, Closed(list)[0]);
                Assert.Equal(new object[] { 1, "人员注册成功，照片注册成功" }, Closed(add));
                string guid = (string)Row("SELECT UP_GuID_WO FROM [E1001].dbo.EmpInfo WHERE EmpId=" + emp)[0];
                // The device's authorised list must hold exactly the person's stored GUID.
                Assert.Equal(new[] { guid }, cloud.Authorised["WO-CMD-000001"]);
                Assert.Equal(new object[] { "WO2001", "吴二", "7788", "350102199001010011", 1 },
                    Row("SELECT Kaoqinhao,MacEmpName,IC,IdCard,hasface FROM [E1001].dbo.MachineEmp WHERE machine_sn='WO-CMD-000001'").ItemArray);
            }
        }

        /// <summary>
        /// The employee is marked as uploaded with GUID 'gone' and UP_Time_WO a minute ahead. After
        /// the first round's attempt, a second round must register the person so that the device is
        /// authorised for the GUID then stored.
        /// </summary>
        [Fact]
        public void AddPersonCommandForAGuidTheCloudLostRegistersThePersonAgain()
        {
            using (WOCloud cloud = Cloud())
            {
                Tenant(1, "1");
                int mac = Device("WO-GONE-00001");
                int emp = Person("WO6001", "吴六", TestDb.Jpeg());
                DbHelperSQL.ExecuteSql("UPDATE [E1001].dbo.EmpInfo SET UP_Status_WO=0,UP_GuID_WO='gone',UP_Time_WO=DATEADD(minute,1,GETDATE()) WHERE EmpId=" + emp);
                int add = Command(mac, "WO-GONE-00001", 105, emp, DateTime.Now);
                Round(Jobs.WOTask);
                // Waits, at most about 10 s, until the first attempt has written a remark before
                // running the second round.
                for (int i = 0; i < 100 && Row("SELECT remark FROM [E1001].dbo.MachineOperComm WHERE ID=" + add)[0] is DBNull; i++) Thread.Sleep(100);
                Round(Jobs.WOTask);
                Assert.Equal(new object[] { 1, "人员注册成功，照片注册成功" }, Closed(add));
                string guid = (string)Row("SELECT UP_GuID_WO FROM [E1001].dbo.EmpInfo WHERE EmpId=" + emp)[0];
                Assert.Equal(new[] { guid }, cloud.Authorised["WO-GONE-00001"]);
            }
        }

        /// <summary>
        /// Door commands (201) older than 60 s are closed as -100; the stale one here is 90 s old.
        /// A fresh command calls the device's interactive endpoint exactly once and ends with
        /// OperSing 1. The sync round runs before the door round.
        /// </summary>
        [Fact]
        public void DoorRoundOpensFreshCommandsAndDropsStaleOnes()
        {
            using (WOCloud cloud = Cloud())
            {
                Tenant(1, "1");
                int mac = Device("WO-DOOR-00001");
                int stale = Command(mac, "WO-DOOR-00001", 201, null, DateTime.Now.AddSeconds(-90));
                int fresh = Command(mac, "WO-DOOR-00001", 201, null, DateTime.Now);
                Round(Jobs.WOTask);
                Round(Jobs.WOOpenDoor);
                Assert.Equal(new object[] { -100, "开门指令已超时60秒" }, Closed(stale));
                Assert.Equal(new object[] { 1, "指令执行成功" }, Closed(fresh));
                Assert.Equal(1, cloud.Calls.Count(c => c == "POST /device/WO-DOOR-00001/interactive"));
            }
        }

        /// <summary>
        /// With the subscription ended a day ago, or with Mac_HSUpload at 0, each round makes no
        /// call but GET /auth, and the device keeps UP_Status_WO -1.
        /// </summary>
        [Fact]
        public void TenantOutsideItsWindowOrWithUploadOffIsSkipped()
        {
            using (WOCloud cloud = Cloud())
            {
                Device("WO-SKIP-00001");
                Tenant(-1, "1");
                Round(Jobs.WOTask);
                Tenant(1, "0");
                Round(Jobs.WOTask);
                Assert.All(cloud.Calls, c => Assert.Equal("GET /auth", c));
                Assert.Equal(-1, Row("SELECT UP_Status_WO FROM [E1001].dbo.Machines WHERE machine_sn='WO-SKIP-00001'")[0]);
            }
        }

        /// <summary>
        /// With a wrong app secret, only GET /auth is called and no device reaches the cloud; the
        /// employee's UP_Status_WO stays -1 and UP_Times_WO stays 0.
        /// </summary>
        [Fact]
        public void RefusedAuthStopsTheRoundWithoutCountingFailures()
        {
            using (WOCloud cloud = Cloud("not-the-secret"))
            {
                Tenant(1, "1");
                Device("WO-AUTH-00001");
                int emp = Person("WO5001", "吴五", TestDb.Jpeg());
                Round(Jobs.WOTask);
                Assert.All(cloud.Calls, c => Assert.Equal("GET /auth", c));
                Assert.Empty(cloud.Devices);
                Assert.Equal(new object[] { -1, 0 }, Row("SELECT UP_Status_WO,UP_Times_WO FROM [E1001].dbo.EmpInfo WHERE EmpId=" + emp).ItemArray);
            }
        }

        /// <summary>The stand-in at the program's WOUrl, knowing the program's app (or another secret).</summary>
        private static WOCloud Cloud(string secret = null)
        {
            var s = ConfigurationManager.AppSettings;
            // A secret other than yf_AppSecret makes the cloud's credentials disagree with the
            // program's.
            return new WOCloud(new Uri(s["WOUrl"]).Port, s["yf_AppId"], s["yf_AppKey"], secret ?? s["yf_AppSecret"]);
        }

        /// <summary>Runs a round as the timer does, after the caches of earlier rounds expired.</summary>
        private static void Round(Action job)
        {
            // These keys are expired so a round cannot reuse a token or tenant and device data
            // cached by an earlier round in the same process.
            foreach (string key in new[] { "YFToken", "YunModel_MacHS", "HSUploadOpen_MacHS" + TestDb.Tenant, "LTPCacheName_MacHS_" + TestDb.Tenant })
            {
                LTP.Common.DataCache.SetCache(key, null, DateTime.Now, TimeSpan.Zero);
            }
            // Cleared so each round behaves as the first one after start.
            YunModelLock.hasSetYFUrl = false;
            job();
        }

        /// <summary>E1001 as a tenant whose subscription ends in days, with the WO switch Mac_HSUpload.</summary>
        private static void Tenant(int days, string upload)
        {
            TestDb.Ensure();
            // Status 1 with EndDate days from now: 1 keeps the subscription running, and -1 puts
            // its end a day in the past. RegDate is 30 days back.
            DbHelperSQL.ExecuteSql("UPDATE Enterprise SET Status=1,RegDate=@r,EndDate=@e WHERE DBName=@db",
                new SqlParameter("@db", TestDb.Tenant), new SqlParameter("@r", DateTime.Now.AddDays(-30)), new SqlParameter("@e", DateTime.Now.AddDays(days)));
            // All SysType 5 rows are replaced by a single Mac_HSUpload row with the given value.
            DbHelperSQL.ExecuteSql("DELETE FROM [E1001].dbo.SysParam WHERE SysType=5; INSERT INTO [E1001].dbo.SysParam(SysType,ParaName,ParaValue) VALUES(5,'Mac_HSUpload',@v)", new SqlParameter("@v", upload));
        }

        private static int Device(string sn)
        {
            TestDb.Ensure();
            // The alias is what the sync is checked to send as the device's tag.
            return Convert.ToInt32(DbHelperSQL.GetSingle("INSERT INTO [E1001].dbo.Machines(machine_sn,MachineAlias,Area,devType) VALUES(@sn,N'前门','1',110); SELECT SCOPE_IDENTITY()", new SqlParameter("@sn", sn)));
        }

        /// <summary>An employee of department 1 with a photo in RsEmpPhoto.</summary>
        private static int Person(string kaoqinhao, string name, string photo, string card = "", string idNumber = "")
        {
            int emp = TestDb.Employee(TestDb.Tenant, kaoqinhao, name, card, idNumber);
            // Department 1 is inserted only when missing. The photo is stored as the bytes decoded
            // from the base64 text that the tests later compare with the cloud's face.
            DbHelperSQL.ExecuteSql("IF NOT EXISTS (SELECT 1 FROM [E1001].dbo.DeptInfo WHERE DeptID=1) INSERT INTO [E1001].dbo.DeptInfo(DeptID,DeptName) VALUES(1,N'工程部');" +
                "INSERT INTO [E1001].dbo.RsEmpPhoto(EmpID,ByteData) VALUES(@e,@b)", new SqlParameter("@e", emp), new SqlParameter("@b", Convert.FromBase64String(photo)));
            return emp;
        }

        private static int Command(int mac, string sn, int commandNum, int? emp, DateTime created)
        {
            // CreaterTime sets a command's age for the door round, and a null emp is stored as SQL
            // NULL.
            return Convert.ToInt32(DbHelperSQL.GetSingle("INSERT INTO [E1001].dbo.MachineOperComm(machine_sn,MachineID,CommandNum,EmpID,CreaterTime) VALUES(@sn,@m,@c,@e,@t); SELECT SCOPE_IDENTITY()",
                new SqlParameter("@sn", sn), new SqlParameter("@m", mac), new SqlParameter("@c", commandNum), new SqlParameter("@e", (object)emp ?? DBNull.Value), new SqlParameter("@t", created)));
        }

        /// <summary>OperSing and remark of the command once it is no longer pending (the commands run on threads of their own).</summary>
        private static object[] Closed(int id)
        {
            // Polls every 100 ms, at most 100 times, while OperSing is still 0.
            for (int i = 0; i < 100 && (int)Row("SELECT OperSing FROM [E1001].dbo.MachineOperComm WHERE ID=" + id)[0] == 0; i++) Thread.Sleep(100);
            return Row("SELECT OperSing,remark FROM [E1001].dbo.MachineOperComm WHERE ID=" + id).ItemArray;
        }

        private static DataRow Row(string sql)
        {
            return TestDb.Rows(sql).Rows[0];
        }
    }
}
