using System;
using System.IO;
using System.Threading;
using System.Web.Hosting;

namespace KSDataSync
{
    /// <summary>
    /// Starts the whole service in one ASP.NET application domain whose site is the program's
    /// own folder (Web.config there, assemblies in bin/), so handlers, servers and timers share
    /// their static state and read the same appSettings.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string site = AppDomain.CurrentDomain.BaseDirectory;
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            host.Start();
            Console.WriteLine("KSDataSync started, site " + site);
            using (ManualResetEvent stop = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            host.Stop();
        }
    }

    /// <summary>
    /// Lives in the ASP.NET domain and starts what runs there.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public void Start()
        {
            Sys.HttpFront.Start();
            Sys.Jobs.Start();
            new Thread(BLL.Alvotix.WSService.StartListening) { IsBackground = true }.Start();
            new Thread(BLL.Alvotix.WSFleckService.StartListening) { IsBackground = true }.Start();
            new Thread(BLL.Ralsatia.WSService.StartListening) { IsBackground = true }.Start();
            new Thread(BLL.MegVii.WSService.StartListening) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Sys.Jobs.Stop();
            Sys.HttpFront.Stop();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
