using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DBUtility;

namespace BLL.Tests
{
    /// <summary>
    /// The program itself (KSDataSync.exe under mono) on the test databases, with tenant E1001
    /// registered for mode 4 (Enterprise and the view vv_machines), started once a test class
    /// uses it and stopped after it.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        private readonly Process process;

        public RunningProgram() : this(null) { }

        /// <summary>With the clock of the time zone tz (e.g. "Etc/GMT-8") when given.</summary>
        protected RunningProgram(string tz)
        {
            TestDb.Ensure();
            DbHelperSQL.ExecuteSql("IF NOT EXISTS(SELECT 1 FROM dbo.Enterprise WHERE DBName='E1001') INSERT INTO dbo.Enterprise(Code,DBName) VALUES('CE1001','E1001')");
            try { DbHelperSQL.ExecuteSql("CREATE VIEW vv_machines AS SELECT 'E1001' AS db_name, m.* FROM [E1001].dbo.Machines m"); }
            catch (SqlException) { } // made already
            string exe = Path.Combine(TestDb.Root, "KSDataSync", "bin", "Debug", "net48", "KSDataSync.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = TestDb.Root, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (tz != null) psi.EnvironmentVariables["TZ"] = tz;
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
        }

        /// <summary>Waits until the program listens on the port.</summary>
        public void WaitFor(int port)
        {
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
                if (process.HasExited) throw new Exception("KSDataSync exited with " + process.ExitCode);
            }
            throw new TimeoutException("KSDataSync does not listen on " + port);
        }

        public virtual void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
