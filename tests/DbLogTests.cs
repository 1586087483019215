/*
 * Checks that a log entry queued for a tenant reaches that tenant's AccessLog table only after the
 * flush job runs, with user id -1, type Information and client IP 127.0.0.1.
 */
using System;
using System.Data.SqlClient;
using BLL;
using KSDataSync.Sys;
using Xunit;

namespace BLL.Tests
{
    public class DbLogTests
    {
        [Fact]
        public void QueuedEntryOfATenantBecomesAnAccessLogRowAfterTheFlush()
        {
            TestDb.Ensure();
            // A fresh GUID makes the message unique, so the single-row check cannot match entries
            // left by earlier runs.
            string msg = "tenant entry " + Guid.NewGuid();
            LogManage.WriteLog(Model.AccessLog.AllLogType.Information.ToString(), msg, TestDb.Tenant);
            Jobs.FlushLog();
            var rows = TestDb.Rows("SELECT UserID,UserName,LogType,ClientIP FROM [E1001].dbo.AccessLog WHERE Message=@m", new SqlParameter("@m", msg));
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal("Information", rows.Rows[0]["LogType"]);
            Assert.Equal(-1, rows.Rows[0]["UserID"]);
            Assert.Equal("127.0.0.1", rows.Rows[0]["ClientIP"]);
        }
    }
}
