/*
 * Drives the attendance upload path end to end against the test database. Each test registers a
 * device through TestDb and feeds records into KqJLUpload.AddJL (the single-record or the list
 * overload) or into AddJLFjKq. It then queries tables of the tenant schema [E1001], or the
 * unprefixed tables for devices created with an empty db. Uploaded records land first in
 * KqJLLS_temp and kqphotoes_temp, and Jobs.DealKqJl moves them on later; device use, visitor
 * badges and health-code items send records to other tables instead. Some tests depend on call
 * order: employee lists loaded before an upload, a log flush before AccessLog is read, and a
 * static custom setting put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using KSDataSync.Sys;
using Model;
using Xunit;

namespace BLL.Tests
{
    public class AttendanceTests
    {
        /// <summary>
        /// Photos are written beneath this folder, in a subfolder named by the device's CustomCode
        /// and then one named by the record's day as yyyyMMdd; the first test rebuilds that path to
        /// find the file.
        /// </summary>
        private static readonly string PhotoRoot = Path.Combine(TestDb.Root, "data", "test-photoes");

        /// <summary>
        /// Returns how many rows the query yields, so a "SELECT 1 … WHERE" query serves as an
        /// existence count.
        /// </summary>
        private static int Count(string sql, params SqlParameter[] p)
        {
            return TestDb.Rows(sql, p).Rows.Count;
        }

        [Fact]
        public void RecordOfATenantIsStoredWithItsPhotoAndProcessedByTheTimer()
        {
            // The record is dated five minutes back and carries verification code "4" and
            // temperature "36.6"; the stored temperature column then reads back as the decimal
            // 36.6.
            var mac = TestDb.Device("KQ-T1");
            DateTime dt = DateTime.Now.AddMinutes(-5);
            string url = "";
            KqJLUpload.AddJL(mac, "K4001", TestDb.Jpeg(), dt, "4", PhotoRoot, "36.6", ref url);
            var sn = new SqlParameter("@sn", "KQ-T1");
            var rows = TestDb.Rows("SELECT BadgeNumber,temperature,Photopath,Photoname,NerifyCode FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn=@sn", sn);
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal("K4001", rows.Rows[0]["BadgeNumber"]);
            Assert.Equal(36.6m, rows.Rows[0]["temperature"]);
            Assert.Equal("4", rows.Rows[0]["NerifyCode"]);
            // Joins PhotoRoot, the device CustomCode, the record's own day and the stored
            // Photoname, so the day folder comes from dt rather than from the upload time.
            string file = Path.Combine(PhotoRoot, mac.CustomCode, dt.ToString("yyyyMMdd"), rows.Rows[0]["Photoname"].ToString());
            Assert.True(File.Exists(file), file);
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.kqphotoes_temp WHERE machine_sn=@sn", new SqlParameter("@sn", "KQ-T1")));

            // Runs the timer's job directly; afterwards the temp row is gone and the record and
            // its photo sit in KqJLLS1Days and kqphotoes.
            Jobs.DealKqJl();
            Assert.Equal(0, Count("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn=@sn", new SqlParameter("@sn", "KQ-T1")));
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.KqJLLS1Days WHERE machine_sn=@sn AND BadgeNumber='K4001'", new SqlParameter("@sn", "KQ-T1")));
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.kqphotoes WHERE machine_sn=@sn", new SqlParameter("@sn", "KQ-T1")));
        }

        [Fact]
        public void VisitorRecordGoesToTheVisitTableAndHealthCodeToTheVerificationLog()
        {
            var mac = TestDb.Device("KQ-FK");
            DateTime dt = DateTime.Now.AddMinutes(-3);
            // One batch holds two items: a plain badge, expected in FKEmpInOut for this device,
            // and one whose user_id is "qrCode" with healthInfo, expected as one MachineYzList
            // row.
            var list = new List<AcceptLogsItem>
            {
                new AcceptLogsItem { sn = "KQ-FK", user_id = "FK5001", recog_time = dt.ToString("yyyy-MM-dd HH:mm:ss"), photoes = "", temperature = "36.5" },
                new AcceptLogsItem { sn = "KQ-FK", user_id = "qrCode", recog_time = dt.ToString("yyyy-MM-dd HH:mm:ss"), photoes = "", temperature = "",
                    healthInfo = new HealthInfo { code = "1000", qrCodeStatus = "10", vaccinate = "2", nucleicStatus = "1", idCard = "350102199001010011", name = "赵六" } }
            };
            string url = "";
            // In the list overload, -1 and two empty strings come before verification code "4";
            // every list upload in this file passes those same three values.
            KqJLUpload.AddJL(mac, list, -1, "", "", "4", PhotoRoot, ref url);
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.FKEmpInOut WHERE Kaoqinhao='FK5001' AND MachineID=@id", new SqlParameter("@id", mac.ID)));
            var yz = TestDb.Rows("SELECT YzType,JKM,vaccineStatus,nucleicAcidTest,Name FROM [E1001].dbo.MachineYzList WHERE machine_sn='KQ-FK'");
            Assert.Equal(1, yz.Rows.Count);
            // The asserts tie healthInfo code "1000" to 绿色健康卡, vaccinate "2" to "已接种2针" and
            // nucleicStatus "1" to "阴性".
            Assert.Equal((int)EnumYzType.健康码, yz.Rows[0]["YzType"]);
            Assert.Equal((int)EnumJKM.绿色健康卡, yz.Rows[0]["JKM"]);
            Assert.Equal("已接种2针", yz.Rows[0]["vaccineStatus"]);
            Assert.Equal("阴性", yz.Rows[0]["nucleicAcidTest"]);
        }

        [Fact]
        public void SiteModeDropsRepeatsWithinAMinuteAndLowTemperatures()
        {
            // An empty db gives a site-mode device whose records go to the unprefixed KqJLLS_temp
            // of the default database.
            var mac = TestDb.Device("KQ-S1", db: "");
            DateTime dt = DateTime.Now.AddMinutes(-10);
            var list = new List<AcceptLogsItem>();
            // Three records of one badge at 0 s, 30 s and 61 s: the 30 s one lies within a minute
            // of the first and is dropped, so two rows remain; 33.0 counts as too low and "abc" is
            // not a number, and both are stored as -1.
            foreach (var (s, t) in new[] { (0, "33.0"), (30, "36.8"), (61, "abc") })
            {
                list.Add(new AcceptLogsItem { sn = "KQ-S1", user_id = "K6001", recog_time = dt.AddSeconds(s).ToString("yyyy-MM-dd HH:mm:ss"), photoes = "", temperature = t });
            }
            string url = "";
            KqJLUpload.AddJL(mac, list, -1, "", "", "1", PhotoRoot, ref url);
            var rows = TestDb.Rows("SELECT CheckTime,temperature,DeptID FROM KqJLLS_temp WHERE machine_sn='KQ-S1' ORDER BY CheckTime");
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(-1m, rows.Rows[0]["temperature"]);
            Assert.Equal(-1m, rows.Rows[1]["temperature"]);
            // Compares at whole seconds, the precision of the recog_time string that was sent.
            Assert.Equal(dt.AddSeconds(61).ToString("yyyy-MM-dd HH:mm:ss"), ((DateTime)rows.Rows[1]["CheckTime"]).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        [Fact]
        public void MeetingModeWritesTheTablesOfTheDeviceUses()
        {
            // Uses 4, 3 and 1 are given together, and inout is set to 1; one record should reach
            // SSRoomKqJl, MeetingAttenJL (with inout 1) and wmMjjl, and none of it KqJLLS_temp.
            var mac = TestDb.Device("KQ-M3", devTypeUse: "4,3,1");
            mac.inout = 1;
            int id = TestDb.Employee(TestDb.Tenant, "K7001", "孙七");
            // AddDBTime and LoadEmpLists run after the employee is created and before the upload;
            // the asserts then look the rows up by that employee's EmpId.
            KqJLDeal.AddDBTime(mac);
            Jobs.LoadEmpLists();
            string url = "";
            KqJLUpload.AddJL(mac, "K7001", "", DateTime.Now, "3", PhotoRoot, "", ref url);
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.SSRoomKqJl WHERE machine_sn='KQ-M3' AND empid=@id", new SqlParameter("@id", id)));
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.MeetingAttenJL WHERE machine_sn='KQ-M3' AND EmpID=@id AND inout=1", new SqlParameter("@id", id)));
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.wmMjjl WHERE DevSN='KQ-M3' AND EmpID=@id", new SqlParameter("@id", id)));
            Assert.Equal(0, Count("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='KQ-M3'"));
        }

        [Fact]
        public void MeetingModeFilesALateRecordUnderTheDayItWasTaken()
        {
            // A record two days old is uploaded under device uses "0" and "5"; in both cases
            // everyday must equal dt's yyyyMMdd read as an integer, the day the record was taken.
            DateTime dt = DateTime.Now.AddDays(-2);
            string url = "";
            foreach (string use in new[] { "0", "5" })
            {
                var mac = TestDb.Device("KQ-LATE" + use, devTypeUse: use);
                KqJLUpload.AddJL(mac, "K7201", "", dt, "3", PhotoRoot, "", ref url);
                Assert.Equal(int.Parse(dt.ToString("yyyyMMdd")), TestDb.Rows("SELECT everyday FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn=@sn", new SqlParameter("@sn", mac.machine_sn)).Rows[0][0]);
            }
        }

        /// <summary>
        /// K7301 is placed on leave and K7302 is not; under custom 巨哥 only the on-leave record is
        /// kept out of KqJLLS_temp.
        /// </summary>
        [Fact]
        public void InOutGateOfTheLeaveCustomDropsOnlyThoseOnLeave()
        {
            var mac = TestDb.Device("KQ-QJ", inout: 1);
            int onLeave = TestDb.Employee(TestDb.Tenant, "K7301", "请假丙");
            TestDb.Employee(TestDb.Tenant, "K7302", "在岗丁");
            // The leave row runs from an hour before now to two hours after, so a record timed a
            // minute ago falls inside it, for K7301 only.
            DBUtility.DbHelperSQL.ExecuteSql("INSERT INTO [E1001].dbo.KqJiaQinList(EmpID,QJType,StartTime,EndTime) VALUES(@e,N'事假',@s,@t)",
                new SqlParameter("@e", onLeave), new SqlParameter("@s", DateTime.Now.AddHours(-1)), new SqlParameter("@t", DateTime.Now.AddHours(2)));
            // WebCustom is static state shared with other tests; it is switched to 巨哥 only for the
            // two uploads and restored in finally, even when an upload throws.
            string url = "", custom = DBUtility.Util.WebCustom;
            DBUtility.Util.WebCustom = WebCustom.巨哥.ToString();
            try
            {
                KqJLUpload.AddJL(mac, "K7301", "", DateTime.Now.AddMinutes(-1), "4", PhotoRoot, "", ref url);
                KqJLUpload.AddJL(mac, "K7302", "", DateTime.Now.AddMinutes(-1), "4", PhotoRoot, "", ref url);
            }
            finally { DBUtility.Util.WebCustom = custom; }
            var rows = TestDb.Rows("SELECT BadgeNumber FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='KQ-QJ'");
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal("K7302", rows.Rows[0][0]);
        }

        [Fact]
        public void RecordOutOfRangeIsLoggedAndStillStoredAndForeignDeviceRecordDropped()
        {
            var mac = TestDb.Device("KQ-OLD");
            // One record is thirteen months old; the other carries an sn that differs from the
            // device.
            var list = new List<AcceptLogsItem>
            {
                new AcceptLogsItem { sn = "KQ-OLD", user_id = "K8001", recog_time = DateTime.Now.AddMonths(-13).ToString("yyyy-MM-dd HH:mm:ss"), photoes = "" },
                new AcceptLogsItem { sn = "OTHER", user_id = "K8002", recog_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), photoes = "" }
            };
            string url = "";
            KqJLUpload.AddJL(mac, list, -1, "", "", "4", PhotoRoot, ref url);
            // The log is flushed before AccessLog is read; the expected message starts with
            // 设备识别记录时间异常 and names the badge.
            Jobs.FlushLog();
            // The old record is still stored, and the foreign-sn record appears nowhere in
            // KqJLLS_temp.
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE machine_sn='KQ-OLD' AND BadgeNumber='K8001'"));
            Assert.Equal(0, Count("SELECT 1 FROM [E1001].dbo.KqJLLS_temp WHERE BadgeNumber='K8002'"));
            Assert.Equal(1, Count("SELECT 1 FROM [E1001].dbo.AccessLog WHERE Message LIKE '设备识别记录时间异常%K8001%'"));
        }

        [Fact]
        public void WorkerBadgeOfTheSiteIsStoredAsItsAttendance()
        {
            var mac = TestDb.Device("KQ-FJ", db: "");
            TestDb.Employee("", "GP9001", "周八");
            // AddJLFjKq takes the worker badge, a name and the photo as a data URI; both the
            // record and its photo land in the unprefixed temp tables.
            KqJLUpload.AddJLFjKq(mac, "GP9001", "周八", "data:image/jpeg;base64," + TestDb.Jpeg(), DateTime.Now.AddMinutes(-1), "1", PhotoRoot);
            Assert.Equal(1, Count("SELECT 1 FROM KqJLLS_temp WHERE machine_sn='KQ-FJ' AND BadgeNumber='GP9001'"));
            Assert.Equal(1, Count("SELECT 1 FROM kqphotoes_temp WHERE machine_sn='KQ-FJ' AND badgenumber='GP9001'"));

            // The employee is created under the number OLD103, and the upload then arrives as W103
            // with the same name; the join requires that EmpId's row to carry W103 as both
            // Kaoqinhao and Gonghao, and the stored badge to be W103.
            int renumbered = TestDb.Employee("", "OLD103", "王五");
            KqJLUpload.AddJLFjKq(mac, "W103", "王五", "data:image/jpeg;base64," + TestDb.Jpeg(), DateTime.Now.AddMinutes(-1), "1", PhotoRoot);
            Assert.Equal(1, Count("SELECT 1 FROM KqJLLS_temp t JOIN EmpInfo e ON e.Kaoqinhao=t.BadgeNumber AND e.Gonghao='W103' WHERE t.machine_sn='KQ-FJ' AND t.BadgeNumber='W103' AND e.EmpId=" + renumbered));
        }
    }
}
