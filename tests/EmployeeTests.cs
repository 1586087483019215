/*
 * Tests employee lookups and automatic enrolment. Employees are found by card number, by
 * attendance number (visitors only inside an approved window), and through the cached list a timer
 * job fills. A new person is enrolled from an ID-card face match, which also pushes the photo to
 * an HR web endpoint. Each test seeds rows with TestDb and reads the results back through ref
 * parameters or SQL.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using KSDataSync.Sys;
using Peers;
using Xunit;

namespace BLL.Tests
{
    public class EmployeeTests
    {
        [Fact]
        public void CardNumberFindsTheEmployeeExactlyOrPaddedToTenDigits()
        {
            var mac = TestDb.Device("EMP-CARD");
            int id = TestDb.Employee(TestDb.Tenant, "K2001", "张三", card: "1234567");
            // The stored card has seven digits. The same employee must be found by the raw value
            // and by that value left-padded with zeros to ten digits.
            foreach (string card in new[] { "1234567", "0001234567" })
            {
                string empId = "", kqh = "", gh = "", sfz = "", name = ""; bool fk = true;
                EmpInfo.GetEmpByCardNum(mac, card, ref empId, ref kqh, ref gh, ref sfz, ref name, ref fk);
                Assert.Equal(id.ToString(), empId);
                Assert.Equal("K2001", kqh);
                // fk starts as true, so this proves the lookup clears it for an ordinary employee.
                Assert.False(fk);
            }
        }

        [Fact]
        public void VisitorIsFoundOnlyInsideTheAgreedWindow()
        {
            var mac = TestDb.Device("EMP-FK");
            DateTime now = DateTime.Now;
            // Only the first visitor is approved with a window from one hour ago to one hour
            // ahead. The second window ended yesterday and the third visitor was refused, so both
            // must come back empty.
            TestDb.Employee(TestDb.Tenant, "FK3001", "访客甲", fk: 1, m15: "同意",
                m6: now.AddHours(-1).ToString("yyyy-MM-dd"), m7: now.AddHours(-1).ToString("HH:mm"), m8: now.AddHours(1).ToString("yyyy-MM-dd"), m9: now.AddHours(1).ToString("HH:mm"));
            TestDb.Employee(TestDb.Tenant, "FK3002", "访客乙", fk: 1, m15: "同意",
                m6: now.AddDays(-2).ToString("yyyy-MM-dd"), m7: "08:00", m8: now.AddDays(-1).ToString("yyyy-MM-dd"), m9: "08:00");
            TestDb.Employee(TestDb.Tenant, "FK3003", "访客丙", fk: 1, m15: "拒绝",
                m6: now.AddHours(-1).ToString("yyyy-MM-dd"), m7: "00:00", m8: now.AddDays(1).ToString("yyyy-MM-dd"), m9: "23:59");
            string[] found = new[] { "FK3001", "FK3002", "FK3003" }.Select(k =>
            {
                string empId = "", gh = "", sfz = "", name = ""; bool fk = false;
                EmpInfo.GetEmpByKaoqinhao(mac, k, ref empId, ref gh, ref sfz, ref name, ref fk);
                // An empty empId means not found and maps to null, keeping the result array
                // aligned with the three inputs.
                return empId == "" ? null : name + (fk ? "(FK)" : "");
            }).ToArray();
            Assert.Equal(new[] { "访客甲(FK)", null, null }, found);
        }

        [Fact]
        public void EmployeeIdComesFromTheListTheTimerKeeps()
        {
            var mac = TestDb.Device("EMP-LIST");
            int id = TestDb.Employee(TestDb.Tenant, "K2101", "李四");
            // AddDBTime registers the machine so that LoadEmpLists fills its list. GetEmpID then
            // answers from that list and returns -1 for an unknown number.
            KqJLDeal.AddDBTime(mac);
            Jobs.LoadEmpLists();
            Assert.Equal(id, EmpInfo.GetEmpID(mac, "K2101"));
            Assert.Equal(-1, EmpInfo.GetEmpID(mac, "NOBODY"));
        }

        [Fact]
        public void IdCardMatchEnrolsANewPersonOnceAndPushesThePhoto()
        {
            var mac = TestDb.Device("EMP-RZ");
            var card = new Model.EventInfo_IDCardFace { idNumber = "110101199001011234", name = "王五", sex = "男", nation = "汉", address = "北京" };
            // HrWeb listens on port 18080 and collects every photo pushed to it.
            using (HrWeb hr = new HrWeb(18080))
            {
                EmpInfo.AddEmpByRZ(card, "cGhvdG8=", mac);
                // A second enrolment with the same ID number must neither add a row nor push the
                // photo again.
                EmpInfo.AddEmpByRZ(card, "cGhvdG8=", mac);
                var rows = TestDb.Rows("SELECT EmpId,Kaoqinhao,Name,Memo FROM [E1001].dbo.EmpInfo WHERE Shenfenzheng=@s", new SqlParameter("@s", card.idNumber));
                Assert.Equal(1, rows.Rows.Count);
                Assert.Equal(card.idNumber, rows.Rows[0]["Kaoqinhao"]);
                Assert.Equal(1, hr.Photos.Count);
                hr.Photos.TryPeek(out HrWeb.Photo p);
                Assert.Equal(rows.Rows[0]["EmpId"].ToString(), p.EmpId);
                Assert.Equal("cGhvdG8=", p.Base64);
                Assert.Equal(mac.CustomCode, p.ECode);
            }
        }

        [Fact]
        public void PhotoPushThatFailsIsLoggedAsAFailureNotAsAdded()
        {
            var mac = TestDb.Device("EMP-RZ2");
            var card = new Model.EventInfo_IDCardFace { idNumber = "110101199001015678", name = "赵九" };
            EmpInfo.AddEmpByRZ(card, "cGhvdG8=", mac); // no HR web listens
            // Log entries are queued, so FlushLog has to run before the AccessLog query can see
            // them.
            Jobs.FlushLog();
            var logs = TestDb.Rows("SELECT Message FROM [E1001].dbo.AccessLog WHERE Message LIKE @m", new SqlParameter("@m", "%" + card.idNumber + "%")).Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();
            // With nothing listening for the push, the failure entry must be logged and the
            // photo-added entry must not.
            Assert.Contains(logs, m => m.StartsWith("人证比对人员自动新增异常"));
            Assert.DoesNotContain(logs, m => m.StartsWith("人证比对人员自动新增照片添加"));
        }
    }
}
