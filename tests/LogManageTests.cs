/*
 * Checks that log entries reach the day's log file under the application base directory. A queued
 * entry appears only after Jobs.FlushLog runs and then leaves LogManage.listLog; WriteLog11 output
 * is read back in call order with no flush in between.
 */
using System;
using System.IO;
using BLL;
using KSDataSync.Sys;
using Xunit;

namespace BLL.Tests
{
    public class LogManageTests
    {
        private static string TodayLog()
        {
            // The file name is the local date as yyyyMMdd followed by _log.txt, in a Logs folder
            // next to the test binaries.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyyMMdd") + "_log.txt");
        }

        [Fact]
        public void QueuedEntryWithoutDatabaseLandsInTheDayLogFileAfterTheFlush()
        {
            // The GUID makes each message unique, so the assertions cannot match text left in the
            // same day file by earlier runs.
            string msg = "no-db entry " + Guid.NewGuid();
            LogManage.WriteLog("LogTitle", msg);
            Jobs.FlushLog();
            string text = File.ReadAllText(TodayLog());
            Assert.Contains("/*-----LogTitle  ", text);
            Assert.Contains(msg, text);
            // After the flush the entry must be gone from the in-memory queue as well as written.
            Assert.DoesNotContain(LogManage.listLog, m => m.Content == msg);
        }

        [Fact]
        public void WriteLog11AppendsToTheDayLogFile()
        {
            string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();
            LogManage.WriteLog11("T11", first);
            LogManage.WriteLog11("T11", second);
            string text = File.ReadAllText(TodayLog());
            Assert.True(text.IndexOf(first) >= 0 && text.IndexOf(second) > text.IndexOf(first));
        }
    }
}
