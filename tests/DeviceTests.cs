/*
 * Exercises device-side calls against the test database. The calls cover a machine's contact time
 * and IP, leave checks, visit records with photos, visitor ID photos fetched over HTTP by a timer
 * job, and verification records. Each test creates its device row through TestDb.Device and calls
 * the code under test. It then reads the tenant's tables back with plain SQL to check what was
 * stored.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using KSDataSync.Sys;
using Model;
using Peers;
using Xunit;

namespace BLL.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ContactTimeIsWrittenByTheTimerAndIpByUpdateIp()
        {
            var mac = TestDb.Device("MT-1");
            // The machine is queued first and only the later timer job writes CNTTimes, so
            // AddMacTime must run before UpdateConTime for the one-minute check to hold.
            MacTime.AddMacTime(mac);
            Jobs.UpdateConTime();
            // The user count is passed as the string "12" and is expected back as the integer 12
            // in usercount.
            MacTime.UpdateIp(mac, "12", "V2.1", "127.0.0.9");
            var row = TestDb.Rows("SELECT CNTTimes,usercount,edition,IP FROM [E1001].dbo.Machines WHERE machine_sn='MT-1'").Rows[0];
            Assert.True((DateTime.Now - (DateTime)row["CNTTimes"]).TotalMinutes < 1);
            Assert.Equal(12, row["usercount"]);
            Assert.Equal("V2.1", row["edition"]);
            Assert.Equal("127.0.0.9", row["IP"]);
        }

        [Fact]
        public void LeaveCheckOpensOnlyDuringAnApprovedLeave()
        {
            var mac = TestDb.Device("QJ-1");
            int onLeave = TestDb.Employee(TestDb.Tenant, "QJ001", "请假人");
            int working = TestDb.Employee(TestDb.Tenant, "QJ002", "在岗人");
            // The leave runs from one hour ago to two hours ahead, so DateTime.Now falls inside it
            // for the first employee. The second employee has no leave row at all.
            DbHelperSQLExec("INSERT INTO [E1001].dbo.KqJiaQinList(EmpID,QJType,StartTime,EndTime) VALUES(@e,N'事假',@s,@t)",
                new SqlParameter("@e", onLeave), new SqlParameter("@s", DateTime.Now.AddHours(-1)), new SqlParameter("@t", DateTime.Now.AddHours(2)));
            // The same ref variables are reused for both calls, so the second call must overwrite
            // tts and open rather than keep the first call's values.
            string tts = "", display = ""; bool open = false;
            KqJiaQinList.DealKqJiaQinList(mac, onLeave, DateTime.Now, ref tts, ref display, ref open);
            Assert.True(open);
            Assert.Equal("请假人请假事假", tts);
            KqJiaQinList.DealKqJiaQinList(mac, working, DateTime.Now, ref tts, ref display, ref open);
            Assert.False(open);
            Assert.Equal("在岗人无请假", tts);
        }

        /// <summary>
        /// Runs a parameterised statement through DbHelperSQL; used here to insert the leave row
        /// with typed date parameters.
        /// </summary>
        private static void DbHelperSQLExec(string sql, params SqlParameter[] p)
        {
            DBUtility.DbHelperSQL.ExecuteSql(sql, p);
        }

        [Fact]
        public void VisitIsStoredWithItsPhotoExceptInSiteModes()
        {
            var mac = TestDb.Device("FK-IO");
            string root = Path.Combine(TestDb.Root, "data", "test-fk");
            DateTime dt = DateTime.Now;
            // Mode "4" stores the visit row and its photo. The second call, with mode "1", is
            // expected to store nothing, which is why exactly one row is counted below.
            FKEmpInOut.AddJL(mac, new Model.FKEmpInOut { Kaoqinhao = "FK100", Checktime = dt, MachineID = mac.ID, EveryDay = int.Parse(dt.ToString("yyyyMMdd")) }, "", "", TestDb.Jpeg(), "4", root);
            FKEmpInOut.AddJL(mac, new Model.FKEmpInOut { Kaoqinhao = "FK101", Checktime = dt }, "", "", TestDb.Jpeg(), "1", root);
            var rows = TestDb.Rows("SELECT Kaoqinhao,Photoname FROM [E1001].dbo.FKEmpInOut WHERE Kaoqinhao IN ('FK100','FK101')");
            Assert.Equal(1, rows.Rows.Count);
            // The photo is expected under root, then the machine's CustomCode, then the yyyyMMdd
            // folder, with the file name that was saved in Photoname.
            Assert.True(File.Exists(Path.Combine(root, mac.CustomCode, dt.ToString("yyyyMMdd"), rows.Rows[0]["Photoname"].ToString())));
        }

        [Fact]
        public void VisitorIdPhotosAreSavedAndDownloadedFromTheTerminalByTheTimer()
        {
            var mac = TestDb.Device("FK-ID");
            string served = Path.Combine(TestDb.Root, "data", "test-terminal");
            // PhotoServer serves this folder on port 8090. It must stay up until SaveVisitorPhotos
            // has downloaded the ID photo, so the timer call sits inside the using block.
            using (new PhotoServer(8090, served))
            {
                File.WriteAllBytes(Path.Combine(served, "idcard.jpg"), Convert.FromBase64String(TestDb.Jpeg()));
                FKUserDetail.WriteData("127.0.0.1", "350102198001010022", "钱九", "/idcard.jpg", TestDb.Jpeg(), TestDb.Tenant, mac);
                // The same ID number is written twice, yet only one FKUserDetail row may result.
                FKUserDetail.WriteData("127.0.0.1", "350102198001010022", "钱九", "/idcard.jpg", TestDb.Jpeg(), TestDb.Tenant, mac);
                Jobs.SaveVisitorPhotos();
            }
            var rows = TestDb.Rows("SELECT ImageUrl,ImageZJUrl,Remark FROM [E1001].dbo.FKUserDetail WHERE Shenfenzheng='350102198001010022'");
            Assert.Equal(1, rows.Rows.Count);
            // Both URLs are site-relative and resolved under DBUtility.Util.BSPath. The ZJ suffix
            // tells the ID-card photo apart from the live photo.
            string folder = "/Resources/RsEmpPhoto/FKUserDetail/" + mac.CustomCode + "/";
            Assert.Equal(folder + "350102198001010022.jpg", rows.Rows[0]["ImageUrl"]);
            Assert.Equal(folder + "350102198001010022ZJ.jpg", rows.Rows[0]["ImageZJUrl"]);
            foreach (string url in new[] { rows.Rows[0]["ImageUrl"], rows.Rows[0]["ImageZJUrl"] })
            {
                Assert.True(File.Exists(Path.GetFullPath(DBUtility.Util.BSPath + url)), url.ToString());
            }
        }

        [Fact]
        public void VerificationsAreLoggedWithTheirPhotos()
        {
            var mac = TestDb.Device("YZ-1");
            var yz = new MachineYzList(mac, "4", "");
            DateTime dt = DateTime.Now;
            // The trailing '+' on the ID number is expected to be stripped before storing, and the
            // string 36.4 is expected to be stored as a decimal temperature.
            yz.Add(EnumYzType.身份证联网, dt, "350102199201010033+", "李十", "36.4", true, TestDb.Jpeg());
            // The blacklist entry is expected to be saved with IsBlack true and AllowOpen false,
            // and its photo under the JKM folder.
            yz.AddBlack(EnumYzType.IC卡, dt, "350102199201010044", "黑名单", "", false, TestDb.Jpeg(), true);
            var rows = TestDb.Rows("SELECT YzType,Shenfenzheng,IsBlack,AllowOpen,EmpPhoto,EmpPhotoNow,temperature FROM [E1001].dbo.MachineYzList WHERE machine_sn='YZ-1' ORDER BY ID");
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal("350102199201010033", rows.Rows[0]["Shenfenzheng"]);
            Assert.Equal(36.4m, rows.Rows[0]["temperature"]);
            Assert.StartsWith("/Resources/RsEmpPhoto/JKM/" + mac.CustomCode + "/", rows.Rows[0]["EmpPhotoNow"].ToString());
            Assert.True(File.Exists(Path.GetFullPath(DBUtility.Util.BSPath + rows.Rows[0]["EmpPhotoNow"])));
            Assert.Equal(true, rows.Rows[1]["IsBlack"]);
            Assert.Equal(false, rows.Rows[1]["AllowOpen"]);
            Assert.StartsWith("/Resources/RsEmpPhoto/JKM/", rows.Rows[1]["EmpPhoto"].ToString());
        }
    }
}
