/*
 * Tests for AI box pushes. Each test posts a box's JSON push to the running program's .ashx
 * handler on port 18000, with the box sn in the query, then reads the rows it left in the E1001
 * AIAlarm or AISnapRec tables and checks that the picture files exist under the program's data/bs
 * folder. Box adds the machine row the handlers look up, so it has to run before the post. Two
 * tests instead call the BRINEZA face-library methods directly against a BrinezaBox peer and
 * inspect what that box holds. Every test shares the static Now, so each one keeps its DataID
 * distinct through its own Seq or sn.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using BLL.BRINEZA;
using DBUtility;
using Model.BRINEZA.Person;
using Model.BRINEZA.Personlib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peers;
using Xunit;

namespace BLL.Tests
{
    /// <summary>AI box pushes posted to the running program (boxes of tenant E1001, mode 4), and the BRINEZA face library.</summary>
    public class AIBoxTests : IClassFixture<ProgramProcess>
    {
        /// <summary>
        /// Build output folder of the running program; AssertFile joins it with data/bs to find
        /// stored pictures.
        /// </summary>
        private static readonly string Site = Path.Combine(TestDb.Root, "KSDataSync", "bin", "Debug", "net48");
        /// <summary>
        /// Static, so it is read once for the whole class; tests compare it through
        /// Util.TicksToDateBySeconds and add offsets to it that the test names count as seconds.
        /// </summary>
        private static readonly long Now = long.Parse(Util.GetTimeStamp(DateTime.Now));
        private static readonly string Jpeg = TestDb.Jpeg();

        /// <summary>
        /// Inserts the box with Area '1' and devType 113 only when its sn is absent, so calling it
        /// again for the same sn (MV-2 is used by two tests) adds no second row; it returns the sn
        /// so that it can be used inline as Post's argument.
        /// </summary>
        private static string Box(string sn)
        {
            DbHelperSQL.ExecuteSql("IF NOT EXISTS(SELECT 1 FROM [E1001].dbo.Machines WHERE machine_sn=@sn) INSERT INTO [E1001].dbo.Machines(machine_sn,Area,devType,devTypeUse) VALUES(@sn,'1',113,'0')",
                new SqlParameter("@sn", sn));
            return sn;
        }

        /// <summary>
        /// Proxy is set to null so the request goes straight to 127.0.0.1. The reply body is parsed
        /// as JSON, and callers read its "code".
        /// </summary>
        private static JObject Post(string handler, string sn, object push)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
                return JObject.Parse(wc.UploadString("http://127.0.0.1:18000/" + handler + ".ashx?sn=" + sn, JsonConvert.SerializeObject(push)));
        }

        /// <summary>
        /// Uses LIKE, so callers pass an exact DataID or one that ends in %. Ordering by ID makes
        /// Rows[0] the first row stored.
        /// </summary>
        private static DataTable Alarms(string dataIdLike)
        {
            return TestDb.Rows("SELECT a.*, m.machine_sn, m.MachineAlias, m.devType FROM [E1001].dbo.AIAlarm a JOIN [E1001].dbo.Machines m ON m.ID=a.MachineID WHERE a.DataID LIKE @d ORDER BY a.ID",
                new SqlParameter("@d", dataIdLike));
        }

        /// <summary>
        /// The picture is a web path that starts with '/'. It is appended by string concatenation
        /// and not through Path.Combine, because Path.Combine would drop the site folder when given
        /// a rooted second part.
        /// </summary>
        private static void AssertFile(string picture)
        {
            Assert.StartsWith("/Resources/AI/C1001/", picture);
            Assert.True(File.Exists(Path.Combine(Site, "data", "bs") + picture), picture);
        }

        /// <summary>
        /// Face push from box MV-2, with the video number as its channel. photo_md5 is "md5"+video,
        /// which is what the photoname assertion expects as the file name prefix.
        /// </summary>
        private static JObject Face(string video, string description, string group, long ts)
        {
            return Post("MegViiAI", "MV-2", new { timestamp = ts.ToString(), video_number = video, Description = description, screen_token = "tok", fullImage = Jpeg, photo_md5 = "md5" + video, alertGroup = new[] { new { groupName = group } } });
        }

        /// <summary>
        /// Channel devices are stored under "{box sn}_{channel}", as in YS-1_3 below, so the face
        /// records of a video are found through "MV-2_"+video.
        /// </summary>
        private static DataTable Snaps(string video)
        {
            return TestDb.Rows("SELECT r.* FROM [E1001].dbo.AISnapRec r JOIN [E1001].dbo.Machines m ON m.ID=r.MachineID WHERE m.machine_sn=@sn ORDER BY r.ID", new SqlParameter("@sn", "MV-2_" + video));
        }

        [Fact]
        public void AIYSAlarmIsStoredOnItsChannelWithBothSnapshots()
        {
            // Two entries in ImageInfoList, so that both AlarmPicture1 and AlarmPicture2 get
            // filled.
            var push = new { SourceID = 3, SourceName = "通道3", TimeStamp = Now, Seq = 12, AlarmType = "SmokingAlarm", AlarmPicture = new { ImageInfoList = new[] { new { Data = Jpeg }, new { Data = Jpeg } } } };
            Assert.Equal(200, (int)Post("AIYS", Box("YS-1"), push)["code"]);
            DataRow r = Alarms("12_" + Now).Rows[0];
            // The channel is expected as its own machine, sn YS-1_3, with SourceName as its alias
            // and devType 79, even though the box itself was registered as type 113.
            Assert.Equal(("YS-1_3", "通道3", 79), ((string)r["machine_sn"], (string)r["MachineAlias"], (int)r["devType"]));
            Assert.Equal("吸烟检测预警", r["AlarmType"]);
            Assert.Equal(Util.TicksToDateBySeconds(Now), (DateTime)r["CheckTime"]);
            Assert.EndsWith("_1.JPEG", (string)r["AlarmPicture1"]);
            AssertFile((string)r["AlarmPicture1"]);
            AssertFile((string)r["AlarmPicture2"]);
        }

        [Fact]
        public void BrinezaBehaviourAlarmIsStoredWithItsPicture()
        {
            // ChannelName is sent as literal backslash-u escape text, and the assertion below
            // expects the readable alias in the row.
            Post("Brineza", Box("BZ-1"), new { ChannelId = 2, ChannelName = "\\u95e8\\u53e3", IPCAddr = "127.0.0.1", Timestamp = Now, AlarmType = 4, DeviceName = "BZ-1", BigImage = new { ImageType = "jpg", Image = Jpeg } });
            DataRow r = Alarms("BZ-1_" + Now).Rows[0];
            Assert.Equal(("BZ-1_2", "门口", "未戴安全帽"), ((string)r["machine_sn"], (string)r["MachineAlias"], (string)r["AlarmType"]));
            // With only a BigImage, the test expects the same path in both picture columns.
            Assert.Equal(r["AlarmPicture1"], r["AlarmPicture2"]);
            AssertFile((string)r["AlarmPicture1"]);
        }

        [Fact]
        public void BrinezaAlarmsOfTwoTypesInOneSecondKeepTheirOwnPictures()
        {
            // Same channel, same second, two alarm types. The assertion checks that the second
            // alarm's file name differs from the first, so the second picture does not overwrite
            // the first.
            foreach (int type in new[] { 4, 7 })
                Post("Brineza", Box("BZ-4"), new { ChannelId = 1, ChannelName = "c1", IPCAddr = "127.0.0.1", Timestamp = Now, AlarmType = type, DeviceName = "BZ-4", BigImage = new { ImageType = "jpg", Image = Jpeg } });
            DataTable t = Alarms("BZ-4_" + Now);
            Assert.NotEqual(t.Rows[0]["AlarmPicture1"], t.Rows[1]["AlarmPicture1"]);
            AssertFile((string)t.Rows[0]["AlarmPicture1"]);
            AssertFile((string)t.Rows[1]["AlarmPicture1"]);
        }

        [Fact]
        public void ChannelOfAMeltetorBuildOutsideMode2IsRegistered()
        {
            // Util.WebCustom is static and shared, so it is restored in finally to keep it from
            // leaking into other tests. GenMac is called directly, without a push.
            string custom = Util.WebCustom;
            Util.WebCustom = Model.WebCustom.meltetor.ToString();
            try { Assert.Equal("YS-M_1", AIAlarm.GenMac(TestDb.Device("YS-M"), "1", "c1", "").machine_sn); }
            finally { Util.WebCustom = custom; }
        }

        [Fact]
        public void BrinezaFaceAlarmKeepsPanoramaAndFace()
        {
            // The same image object is sent as the panorama and as the face crop. They are told
            // apart only by the fa and fas file suffixes.
            var image = new { ImageType = "jpg", Image = Jpeg };
            Post("Brineza", Box("BZ-2"), new { ChannelId = 1, ChannelName = "cam", IPCAddr = "127.0.0.1", Timestamp = Now, AlarmType = 12, DeviceName = "BZ-2", BigImage = image, SmallImage = image });
            DataRow r = Alarms("BZ-2_" + Now).Rows[0];
            Assert.Equal("人脸比对成功报警", r["AlarmType"]);
            Assert.EndsWith("fa.JPEG", (string)r["AlarmPicture1"]);
            Assert.EndsWith("fas.JPEG", (string)r["AlarmPicture2"]);
            AssertFile((string)r["AlarmPicture1"]);
            AssertFile((string)r["AlarmPicture2"]);
        }

        [Fact]
        public void MegViiAlarmGivesOneRecordPerAlertEvent()
        {
            // Two alert_events in one push give two rows, whose DataIDs start "MV-1_5_"+Now. That
            // is why the pattern below ends in %.
            Post("MegViiAI", Box("MV-1"), new { stream_id = "5", stream_name = "仓库", recv_ts = Now.ToString(), photo_crop = Jpeg, photo = Jpeg, alert_events = new[] { new { alertor_type = "smoke" }, new { alertor_type = "fall" } } });
            DataTable t = Alarms("MV-1_5_" + Now + "%");
            Assert.Equal(new[] { "吸烟检测", "跌倒检测" }, new[] { (string)t.Rows[0]["AlarmType"], (string)t.Rows[1]["AlarmType"] });
            Assert.Equal("MV-1_5", t.Rows[0]["machine_sn"]);
            Assert.EndsWith("_smoke_crop.JPEG", (string)t.Rows[0]["AlarmPicture1"]);
            AssertFile((string)t.Rows[0]["AlarmPicture1"]);
            AssertFile((string)t.Rows[0]["AlarmPicture2"]);
        }

        [Fact]
        public void MegViiFaceRecordsOfAnEmployeeAndOfAVisitor()
        {
            Box("MV-2");
            // The Description carries "[empId]" followed by text, and the row is expected to take
            // the employee's stored name (张三), not the text after the bracket. AreaID 1 is the
            // Area that Box gave MV-2.
            int emp = TestDb.Employee(TestDb.Tenant, "AI001", "张三");
            Face("1", "[" + emp + "]zhangsan", "员工人脸库", Now);
            DataRow r = Snaps("1").Rows[0];
            Assert.Equal((emp, "张三", "EmpInfo", 1), ((int)r["EmpId"], (string)r["Name"], (string)r["SourceTable"], (int)r["AreaID"]));
            // Expected file name: the photo_md5 value, an underscore, the push timestamp, then
            // ".JPEG".
            Assert.Equal("md51_" + Now + ".JPEG", r["photoname"]);
            // photopath may be stored with backslashes, so it is normalised before the file is
            // checked and the tenant/date folder is matched.
            Assert.True(File.Exists(((string)r["photopath"]).Replace('\\', '/')));
            Assert.Contains(Path.Combine("C1001", DateTime.Now.ToString("yyyyMMdd")), ((string)r["photopath"]).Replace('\\', '/'));

            // A "[FK…]" prefix marks a visitor: the number after FK becomes EmpId and the row
            // points to FKInfo instead of EmpInfo.
            Face("2", "[FK7]李四", "访客人脸库", Now);
            r = Snaps("2").Rows[0];
            Assert.Equal((7, "李四", "FKInfo"), ((int)r["EmpId"], (string)r["Name"], (string)r["SourceTable"]));
        }

        [Fact]
        public void FaceLibraryAndPersonsOnTheBox()
        {
            // BrinezaBox serves on 18081, and its Libs dictionary is read directly to check what
            // the calls changed.
            using (BrinezaBox box = new BrinezaBox(18081))
            {
                string ip = "127.0.0.1:18081", msg = "";
                // AddPerLib returns the new library id as a string. Errors are reported through
                // the ref msg.
                int lib = int.Parse(personlib.AddPerLib("BZ-LIB", ip, new ACdate { name = "员工" }, ref msg));
                Assert.Equal("员工", Assert.Single(personlib.GetPerLib("BZ-LIB", ip, ref msg)).name);

                int id = Person.AddPerson(lib, new Persons { name = "王五", number = "E01", image = Jpeg }, "BZ-LIB", ip, ref msg).id;
                Person.UpdPerson(lib, new UpdPerson { id = id, name = "王五五", number = "E01", image = Jpeg }, "BZ-LIB", ip, ref msg);
                // The update has to reach the box, replacing both the name and the image of the
                // same person id.
                Assert.Equal(("王五五", Jpeg), ((string)box.Libs[lib].Persons[id]["name"], (string)box.Libs[lib].Persons[id]["image"]));
                Assert.Equal(id, Assert.Single(Person.GetPerson(lib, new GetPer { name = "王五五" }, "BZ-LIB", ip, ref msg).list).id);

                Person.DelPerson(new DelPer { lib_id = lib, ids = new System.Collections.Generic.List<int> { id } }, "BZ-LIB", ip, ref msg);
                Assert.Empty(box.Libs[lib].Persons);
                // msg stays empty when every call above succeeded.
                Assert.Equal("", msg);

                // Library 99 was never created, so the call is expected to fail with the box's
                // message, not to throw.
                Person.AddPerson(99, new Persons { name = "x" }, "BZ-LIB", ip, ref msg);
                Assert.Equal("人脸库不存在", msg);
            }
        }

        [Fact]
        public void BoxRefusingTheLoginGivesItsMessage()
        {
            // The box is built with "other" as its second argument. The test expects the login to
            // be refused, an empty library list and the refusal text in msg.
            using (new BrinezaBox(18082, "other"))
            {
                string msg = "";
                Assert.Empty(personlib.GetPerLib("BZ-PWD", "127.0.0.1:18082", ref msg));
                Assert.Equal("用户名或密码错误", msg);
            }
        }

        [Fact]
        public void RepeatFaceRecordWithin90SecondsIsSkipped()
        {
            Box("MV-2");
            int emp = TestDb.Employee(TestDb.Tenant, "AI002", "赵六");
            // Pushes at Now, +30, +89 and +95, with two rows expected: Now and Now+95. +95 is only
            // 6 after +89, so the 90-second window is measured from the record that was kept, not
            // from the skipped ones.
            foreach (long ts in new[] { Now, Now + 30, Now + 89, Now + 95 }) Face("3", "[" + emp + "]zhao", "员工人脸库", ts);
            DataTable t = Snaps("3");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal(Util.TicksToDateBySeconds(Now + 95), (DateTime)t.Rows[1]["CheckTime"]);
        }

        [Fact]
        public void UnknownAlarmTypesAreStored()
        {
            // An empty image list is still a valid push. The unknown type is stored as sent.
            Post("AIYS", Box("YS-2"), new { SourceID = 1, SourceName = "c1", TimeStamp = Now, Seq = 77, AlarmType = "LoiteringAlarm", AlarmPicture = new { ImageInfoList = new object[0] } });
            Assert.Equal("LoiteringAlarm", Alarms("77_" + Now).Rows[0]["AlarmType"]);
            // An unknown numeric Brineza type with no images is expected to give an empty
            // AlarmType and an empty picture path, not a missing row.
            Post("Brineza", Box("BZ-3"), new { ChannelId = 1, ChannelName = "c1", IPCAddr = "127.0.0.1", Timestamp = Now, AlarmType = 99, DeviceName = "BZ-3" });
            DataRow r = Alarms("BZ-3_" + Now).Rows[0];
            Assert.Equal(("", ""), ((string)r["AlarmType"], (string)r["AlarmPicture1"]));
        }

        [Fact]
        public void UnknownBoxIsRecordedAndFoundOnceRegistered()
        {
            var push = new { SourceID = 1, SourceName = "c1", TimeStamp = Now, Seq = 88, AlarmType = "FastMoving", AlarmPicture = new { ImageInfoList = new object[0] } };
            Post("AIYS", Box("YS-3"), push);
            // YS-NEW is not a registered machine: the push gets code 404, its sn is logged once in
            // Machines_sn of the default database, and no alarm row is added.
            Assert.Equal(404, (int)Post("AIYS", "YS-NEW", push)["code"]);
            Assert.Equal(1, TestDb.Rows("SELECT ID FROM Machines_sn WHERE machine_sn='YS-NEW'").Rows.Count);
            Assert.Equal(1, Alarms("88_" + Now).Rows.Count);

            // Once Box registers YS-NEW, the same push is accepted, and its row is the second one
            // with DataID 88_Now, on channel YS-NEW_1.
            Assert.Equal(200, (int)Post("AIYS", Box("YS-NEW"), push)["code"]);
            Assert.Equal("YS-NEW_1", Alarms("88_" + Now).Rows[1]["machine_sn"]);
        }
    }
}
