/*
 * Runs the program's health-code checks end to end. JKMProgram starts the program in a time zone
 * whose clock shows a chosen hour, optionally with a health-code server on port 18090. Once per
 * process it seeds people, site workers, an area tree, a device and two visits. Tests post
 * terminal events as JSON to callbackHealthFJM.ashx with the check named in the query string, then
 * assert the reply and the stored verification, attendance and visit rows. JKMTests use the noon
 * fixture with the health server, and JKMNightTests use the 3 o'clock fixture without it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DBUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peers;
using Xunit;

namespace BLL.Tests
{
    /// <summary>
    /// The running program with its clock set to the given hour (TZ) and, when asked, the
    /// health-code stand-in; people, site staff and visits.
    /// </summary>
    public abstract class JKMProgram : ProgramProcess
    {
        /// <summary>
        /// ID numbers of a green, a yellow and a red person and of two visitors. Y and R go into
        /// the health server's Yellow and Red tables below, and the tests expect G to come back
        /// green.
        /// </summary>
        public const string G = "350102199001011111", Y = "350102199001012222", R = "350102199001013333", V1 = "350102199001014444", V2 = "350102199001015555";
        public readonly HealthCodes Health;
        /// <summary>
        /// This is static so seeding runs once per process even though two fixtures derive from
        /// this class. The lock on the type keeps fixtures built at the same time from seeding
        /// twice.
        /// </summary>
        private static bool seeded;

        /// <summary>
        /// The program starts in the computed zone and on port 18000, which is where Post sends
        /// events.
        /// </summary>
        protected JKMProgram(int hour, bool health) : base(Zone(hour), Folder, 18000)
        {
            lock (typeof(JKMProgram))
            {
                if (!seeded) Seed();
                seeded = true;
            }
            if (health)
            {
                // The health server uses port 18090 and the two keys from the app settings. It
                // exists only when the health argument is true, so Dispose checks for null.
                Health = new HealthCodes(18090, ConfigurationManager.AppSettings["HealthFJMKey"], ConfigurationManager.AppSettings["HealthJDDKey"]);
                Health.Yellow[Y] = true;
                Health.Red[R] = true;
            }
        }

        /// <summary>The zone Etc/GMT-k whose clock shows the hour now.</summary>
        private static string Zone(int hour)
        {
            // k is the offset from UTC that makes the clock show the hour, brought into 0..23 by a
            // double modulo because C#'s % can return a negative value. For hour 3 at 20:00 UTC:
            // (3-20) % 24 = -17, plus 24 is 7, and 7 % 24 = 7.
            int k = ((hour - DateTime.UtcNow.Hour) % 24 + 24) % 24;
            // Offsets above 14 are taken as negative, which keeps k within the -9..14 range of Etc
            // zones. For hour 12 at 20:00 UTC, k is 16 and becomes -8.
            if (k > 14) k -= 24;
            // Etc zone signs are inverted, so a clock k hours ahead of UTC is Etc/GMT-k. For
            // example, k = 7 gives Etc/GMT-7 and k = -8 gives Etc/GMT+8.
            return k == 0 ? "Etc/GMT" : (k > 0 ? "Etc/GMT-" : "Etc/GMT+") + Math.Abs(k);
        }

        private static void Seed()
        {
            TestDb.Employee(TestDb.Tenant, "JK01", "绿甲", idNumber: G);
            TestDb.Employee(TestDb.Tenant, "JK02", "黄乙", idNumber: Y);
            TestDb.Employee(TestDb.Tenant, "JK03", "红丙", idNumber: R);
            // These site workers share the G, Y and R ID numbers. SJCS is 1 for SD01 and SD03 and
            // 0 for SD02, whose phone number is the refusal text the site-mode test expects.
            Sql("INSERT INTO EmpInfo(DeptID,Kaoqinhao,Name,Shenfenzheng,Status,SJCS,ShoujiHaoma) VALUES(0,'SD01',N'工地甲',@g,1,'1',''),(0,'SD02',N'工地乙',@y,1,'0','13800000002'),(0,'SD03',N'工地丙',@r,1,'1','')",
                new SqlParameter("@g", G), new SqlParameter("@y", Y), new SqlParameter("@r", R));
            // Area 902 lies under 901 and the device is placed in 902, while the visits name area
            // 901. A visit to 901 is therefore expected to admit at a device in its child area.
            Sql("INSERT INTO MachineArea(ID,AreaName,ParentID) VALUES(901,N'一号厂区',NULL),(902,N'东门',901)");
            Sql("INSERT INTO Machines(machine_sn,Area) VALUES('JKM-BS','902')");
            // Both visits are audited and span two days either side of now. FkState is '1' for the
            // first and '0' for the second, and only the first is expected to admit.
            Sql("INSERT INTO FkVisit(Name,Shenfenzheng,Kaoqinhao,EmpID,StartTime,EndTime,AuditState,IsAuth,AreaName,FkState) VALUES(N'访客丁',@v1,'FK01','',@s,@e,'1',1,N'一号厂区','1'),(N'访客戊',@v2,'FK02','',@s,@e,'1',1,N'一号厂区','0')",
                new SqlParameter("@v1", V1), new SqlParameter("@v2", V2), new SqlParameter("@s", DateTime.Now.AddDays(-2)), new SqlParameter("@e", DateTime.Now.AddDays(2)));
            TestDb.Device("JKM-BS");
            // EnableFk is set on the tenant's copy of the device after TestDb.Device has created
            // it.
            Sql("UPDATE [E1001].dbo.Machines SET EnableFk='1' WHERE machine_sn='JKM-BS'");
        }

        private static void Sql(string sql, params SqlParameter[] p)
        {
            DbHelperSQL.ExecuteSql(sql, p);
        }

        /// <summary>Posts a terminal's event to the handler and returns the reply.</summary>
        public JObject Post(string query, object ev)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                // The query string carries sn, check and the optional mode and jkm flags; the
                // reply body is parsed as JSON.
                return JObject.Parse(wc.UploadString("http://127.0.0.1:18000/callbackHealthFJM.ashx?" + query, JsonConvert.SerializeObject(ev)));
            }
        }

        public static object Face(string personId, string idNumber = null, object health = null)
        {
            // Face events carry personId, an optional idNumber and the terminal's own health info;
            // Card events put the ID number and name inside data.
            return new { ip = "127.0.0.1", @event = new { eventType = 5, personId, idNumber, img = TestDb.Jpeg(), temperature = "36.5", healthInfo = health } };
        }

        public static object Card(string idNumber, string name)
        {
            return new { ip = "127.0.0.1", @event = new { eventType = 5, personId = "", idcardNum = "", temperature = "36.5", data = new { idNumber, name, photoPathBase64 = TestDb.Jpeg() } } };
        }

        public static object Qr(string content, object health = null)
        {
            // QR events carry the scanned text in QRdata at the top level rather than inside
            // event.
            return new { QRdata = content, temperature = "36.4", img = TestDb.Jpeg(), @event = new { healthInfo = health } };
        }

        public static object HealthInfo(string status, string idCard, string name)
        {
            // In these tests qrCodeStatus "00" is green and "01" yellow. nucleicDateTime is a Unix
            // time in milliseconds and is expected back in nucleicAcidTime.
            return new { qrCodeStatus = status, idCard, name, vaccinate = "2", nucleicStatus = "1", nucleicDateTime = "1700000000000" };
        }

        public static DataTable Rows(string table, string sn, string columns = "*")
        {
            // Rows come back in ID order, so index 0 is the first event posted for that device.
            return TestDb.Rows("SELECT " + columns + " FROM " + table + " WHERE machine_sn=@sn ORDER BY ID", new SqlParameter("@sn", sn));
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Health != null) Health.Dispose();
        }
    }

    /// <summary>
    /// Noon with the health server, so time rules pass and code colours come from Health.
    /// </summary>
    public class DayProgram : JKMProgram { public DayProgram() : base(12, true) { } }

    /// <summary>
    /// 3 o'clock without the health server, so time rules and service failures decide the replies.
    /// </summary>
    public class NightProgram : JKMProgram { public NightProgram() : base(3, false) { } }

    /// <summary>The ten checks of a face / ID-card / QR terminal, posted to the running program at noon.</summary>
    public class JKMTests : IClassFixture<DayProgram>
    {
        private readonly DayProgram p;
        private const string YzList = "[E1001].dbo.MachineYzList";

        public JKMTests(DayProgram p) { this.p = p; }

        /// <summary>
        /// A refusal shows the given text and leaves the relay closed.
        /// </summary>
        private static void Refused(JObject r, string text)
        {
            Assert.Equal(text, (string)r["displayModContent"]);
            Assert.False((bool)r["isOpenRelay"]);
        }

        [Fact]
        public void ValidFaceOpensForAGreenEmployeeAndRefusesARedIdCard()
        {
            TestDb.Device("JK-F");
            JObject r = p.Post("sn=JK-F&check=ValidFace", JKMProgram.Face("JK01"));
            Assert.Equal("green", (string)r["displayModColor"]);
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal(JKMProgram.G, (string)r["idCard"]);
            // The green reply carries the program's green-code image file as Base64.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(TestDb.Root, "KSDataSync", "Resources", "jkm", "lvma_1.png"))), (string)r["imgBase64"]);
            // The red ID card is refused, so the JKM column then reads 0 for the green row and 1
            // for the refused one.
            Refused(p.Post("sn=JK-F", JKMProgram.Card(JKMProgram.R, "红丙")), "黄码禁止通行");
            DataTable yz = JKMProgram.Rows(YzList, "JK-F", "Shenfenzheng,JKM,AllowOpen");
            Assert.Equal(2, yz.Rows.Count);
            Assert.Equal(JKMProgram.G, yz.Rows[0]["Shenfenzheng"]);
            Assert.Equal(0, yz.Rows[0]["JKM"]);
            Assert.Equal(1, yz.Rows[1]["JKM"]);
            Assert.Equal("JK01", JKMProgram.Rows("[E1001].dbo.KqJLLS_temp", "JK-F", "BadgeNumber").Rows[0][0]);
        }

        [Fact]
        public void ValidFaceInZtModeAsksTheZtServiceAboutThePerson()
        {
            TestDb.Device("JK-ZT");
            // With jkm=ZT the red person is refused first and the green one admitted, so the JKM
            // values come back as 1 then 0.
            Refused(p.Post("sn=JK-ZT&check=ValidFace&jkm=ZT", JKMProgram.Face("JK03")), "黄码禁止通行");
            JObject r = p.Post("sn=JK-ZT&check=ValidFace&jkm=ZT", JKMProgram.Face("JK01"));
            Assert.Equal("36.5度绿码请通行", (string)r["displayModContent"]);
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal(new object[] { 1, 0 }, JKMProgram.Rows(YzList, "JK-ZT", "JKM").Rows.Cast<DataRow>().Select(row => row[0]).ToArray());
        }

        [Fact]
        public void ValidFaceNewTrustsTheTerminalsYellowCodeAndStoresTheTestData()
        {
            TestDb.Device("JK-FN");
            Refused(p.Post("sn=JK-FN&check=ValidFace_New", JKMProgram.Face("JK02", JKMProgram.Y, JKMProgram.HealthInfo("01", JKMProgram.Y, "黄乙"))), "黄码禁止通行");
            // The terminal's health info is stored: nucleic status 1 as a negative result and
            // vaccinate 2 as two doses.
            DataRow yz = JKMProgram.Rows(YzList, "JK-FN", "JKM,nucleicAcidTest,vaccineStatus,nucleicAcidTime").Rows[0];
            Assert.Equal(1, yz["JKM"]);
            Assert.Equal("阴性", yz["nucleicAcidTest"]);
            Assert.Equal("已接种2针", yz["vaccineStatus"]);
            Assert.InRange((DateTime)yz["nucleicAcidTime"], new DateTime(2023, 11, 14), new DateTime(2023, 11, 16));
        }

        [Fact]
        public void ValidQRCodeAsksTheFjmOrZtService()
        {
            TestDb.Device("JK-Q");
            // The QR text is a prefix plus the ID number. Without jkm the first service is asked;
            // with jkm=ZT the ZT service is asked.
            Refused(p.Post("sn=JK-Q&check=ValidQRCode", JKMProgram.Qr("FJQRJKM:" + JKMProgram.R)), "黄码禁止通行");
            JObject r = p.Post("sn=JK-Q&check=ValidQRCode&jkm=ZT", JKMProgram.Qr("FJQRJKM:" + JKMProgram.G));
            Assert.Equal("36.4度绿码请通行", (string)r["displayModContent"]);
            Assert.True((bool)r["isOpenRelay"]);
            DataTable yz = JKMProgram.Rows(YzList, "JK-Q", "YzType,JKM,AllowOpen");
            Assert.Equal(2, yz.Rows.Count);
            Assert.Equal(1, yz.Rows[0]["JKM"]);
            Assert.Equal(0, yz.Rows[1]["JKM"]);
        }

        [Fact]
        public void ValidQRCodeNewTrustsTheTerminalsGreenCode()
        {
            TestDb.Device("JK-QN");
            // The QR text holds no real ID number, so the stored number comes from the terminal's
            // health info.
            JObject r = p.Post("sn=JK-QN&check=ValidQRCode_New", JKMProgram.Qr("FJQRJKM:1", JKMProgram.HealthInfo("00", JKMProgram.G, "绿甲")));
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal(JKMProgram.G, JKMProgram.Rows(YzList, "JK-QN", "Shenfenzheng").Rows[0][0]);
        }

        [Fact]
        public void ValidFaceFKRefusesARedEmployee()
        {
            TestDb.Device("JK-FK");
            JObject r = p.Post("sn=JK-FK&check=ValidFaceFK", JKMProgram.Face("JK03"));
            Refused(r, "黄码禁止通行");
            Assert.Equal(1, JKMProgram.Rows(YzList, "JK-FK", "JKM").Rows[0][0]);
        }

        [Fact]
        public void ValidFaceFKNewOpensForTheTerminalsGreenCode()
        {
            TestDb.Device("JK-FKN");
            JObject r = p.Post("sn=JK-FKN&check=ValidFaceFK_New", JKMProgram.Face("JK01", null, JKMProgram.HealthInfo("00", JKMProgram.G, "绿甲")));
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal("JK01", JKMProgram.Rows("[E1001].dbo.KqJLLS_temp", "JK-FKN", "BadgeNumber").Rows[0][0]);
        }

        [Fact]
        public void ValidFaceFKHLLetsARegisteredVisitorInAndMasksTheNumberOnScreenOnly()
        {
            TestDb.Device("JK-HL");
            JObject r = p.Post("sn=JK-HL&check=ValidFaceFKHL", JKMProgram.Card(JKMProgram.V1, "访客丁"));
            Assert.Equal("36.5度访客绿码请通行", (string)r["displayModContent"]);
            // The reply masks the three digits after the first nine with asterisks, while the
            // stored row keeps the full number.
            Assert.Equal("350102199***014444", (string)r["idCard"]);
            Assert.Equal(JKMProgram.V1, JKMProgram.Rows(YzList, "JK-HL", "Shenfenzheng").Rows[0][0]);
        }

        [Fact]
        public void ValidFaceFKHLRefusesAnIdCardReadWithoutItsNumber()
        {
            TestDb.Device("JK-HL0");
            // A card read with a null ID number is refused outright.
            Refused(p.Post("sn=JK-HL0&check=ValidFaceFKHL", JKMProgram.Card(null, "无号")), "禁止通行");
        }

        [Fact]
        public void ValidFaceFKHLBSLetsAnAuditedVisitorIntoItsAreaAndRecordsTheVisit()
        {
            // JKM-BS is the seeded device with EnableFk set. The admitted visit is also written to
            // FKEmpInOut under the visit's attendance number.
            JObject r = p.Post("sn=JKM-BS&check=ValidFaceFKHL_BS", JKMProgram.Card(JKMProgram.V1, "访客丁"));
            Assert.Equal("访客丁请通行", (string)r["displayModContent"]);
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal("FK01", TestDb.Rows("SELECT f.Kaoqinhao FROM [E1001].dbo.FKEmpInOut f JOIN [E1001].dbo.Machines m ON m.ID=f.MachineID WHERE m.machine_sn='JKM-BS'").Rows[0][0]);
        }

        [Fact]
        public void ValidSJFYFaceNeedsTheSiteModeAndTheEpidemicReport()
        {
            TestDb.Device("JK-SJ");
            // Without mode=1 the check refuses. With it, SD01 passes and SD02, whose SJCS is 0, is
            // refused with its phone number as the text.
            Refused(p.Post("sn=JK-SJ&check=ValidSJFYFace", JKMProgram.Face("SD01")), "仅限工地模式");
            Assert.True((bool)p.Post("sn=JK-SJ&check=ValidSJFYFace&mode=1", JKMProgram.Face("SD01"))["isOpenRelay"]);
            Refused(p.Post("sn=JK-SJ&check=ValidSJFYFace&mode=1", JKMProgram.Face("SD02")), "13800000002");
            Assert.Equal("SD01", JKMProgram.Rows("KqJLLS_temp", "JK-SJ", "BadgeNumber").Rows[0][0]);
        }

        [Fact]
        public void ValidSJFYFaceHSAsksJddAndStoresItsNucleicTest()
        {
            TestDb.Device("JK-HS");
            JObject r = p.Post("sn=JK-HS&check=ValidSJFYFaceHS&mode=1", JKMProgram.Face("SD01"));
            Assert.True((bool)r["isOpenRelay"]);
            Assert.Equal("阴性", (string)r["vaccinate"]);
            // SD03 shares R's ID number and is refused.
            Assert.False((bool)p.Post("sn=JK-HS&check=ValidSJFYFaceHS&mode=1", JKMProgram.Face("SD03"))["isOpenRelay"]);
            Assert.Equal("阴性", JKMProgram.Rows(YzList, "JK-HS", "nucleicAcidTest").Rows[0][0]);
        }

        [Fact]
        public void ValidSJFYFaceHSRecordsAGreenIdCardUnderTheSiteWorker()
        {
            TestDb.Device("JK-HS2");
            // An ID card with G's number is recorded under site worker SD01, who has the same
            // number.
            Assert.True((bool)p.Post("sn=JK-HS2&check=ValidSJFYFaceHS&mode=1", JKMProgram.Card(JKMProgram.G, "工地甲"))["isOpenRelay"]);
            Assert.Equal("SD01", JKMProgram.Rows("KqJLLS_temp", "JK-HS2", "BadgeNumber").Rows[0][0]);
        }

        [Fact]
        public void JKMLookUpsByIdCardAndQrTextGetATokenFirst()
        {
            // Called directly rather than through the handler; both lookups go to this fixture's
            // health server.
            Model.JKM.RetIDCard byId = JKM.GenJKMByIDCard(JKMProgram.R);
            Assert.Equal(200, byId.status);
            Assert.Equal("红码", byId.Msg);
            Model.JKM.RetJKM byQr = JKM.GenJKMByQrStr("JKM:" + JKMProgram.G);
            Assert.Equal(JKMProgram.G, byQr.idcard);
            Assert.Equal("绿码", byQr.Msg);
        }

        [Fact]
        public void UnknownPersonIsRefusedAndLoggedAsStranger()
        {
            TestDb.Device("JK-U");
            Refused(p.Post("sn=JK-U&check=ValidFace", JKMProgram.Face("NOBODY")), "非法用户,禁止通行");
            // An unknown person is recorded with the fixed marker STRANGERBABY in place of an ID
            // number.
            Assert.Equal("STRANGERBABY", JKMProgram.Rows(YzList, "JK-U", "Shenfenzheng").Rows[0][0]);
        }

        [Fact]
        public void VisitNoLongerValidIsRefused()
        {
            // V2's visit has FkState 0 and is refused as no longer valid.
            Refused(p.Post("sn=JKM-BS&check=ValidFaceFKHL_BS", JKMProgram.Card(JKMProgram.V2, "访客戊")), "访客记录已失效");
        }
    }

    /// <summary>The program at 3 o'clock without the health-code services.</summary>
    public class JKMNightTests : IClassFixture<NightProgram>
    {
        private readonly NightProgram p;

        public JKMNightTests(NightProgram p) { this.p = p; }

        [Fact]
        public void IdCardOutsideTheAllowedHoursIsRefused()
        {
            // The same visit that is admitted at noon is refused at 3 o'clock by the time rule.
            JObject r = p.Post("sn=JKM-BS&check=ValidFaceFKHL_BS", JKMProgram.Card(JKMProgram.V1, "访客丁"));
            Assert.Equal("该时段禁止通行", (string)r["displayModContent"]);
            Assert.False((bool)r["isOpenRelay"]);
        }

        [Fact]
        public void UnreachableServiceRefusesWithCheckFailed()
        {
            TestDb.Device("JK-N");
            // No health server listens in this fixture, so the check fails and the relay stays
            // closed.
            JObject r = p.Post("sn=JK-N&check=ValidFace", JKMProgram.Face("JK01"));
            Assert.Equal("健康码检验失败", (string)r["displayModContent"]);
            Assert.False((bool)r["isOpenRelay"]);
        }
    }
}
