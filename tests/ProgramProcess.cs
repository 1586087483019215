using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace BLL.Tests
{
    /// <summary>
    /// The program itself (KSDataSync.exe under mono) on the test databases, started once a test
    /// class uses it and stopped after it; it answers on its HTTP front when constructed.
    /// </summary>
    public class ProgramProcess : IDisposable
    {
        public static readonly string Folder = Path.Combine(TestDb.Root, "KSDataSync", "bin", "Debug", "net48");
        private readonly Process process;

        public ProgramProcess() : this(null, Folder, 18000) { }

        /// <summary>From the program folder, with the clock of the time zone tz (e.g. "Etc/GMT-8") when given.</summary>
        protected ProgramProcess(string tz, string folder, int httpPort)
        {
            TestDb.Ensure();
            ProcessStartInfo psi = new ProcessStartInfo("mono", "KSDataSync.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (tz != null) psi.EnvironmentVariables["TZ"] = tz;
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            WaitFor(httpPort);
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
