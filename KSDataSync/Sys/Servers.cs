using System.Threading;

namespace KSDataSync.Sys
{
    /// <summary>
    /// The device servers, each listening on its own background thread (their start methods
    /// block while they listen; addresses and ports come from appSettings).
    /// </summary>
    public static class Servers
    {
        public static void Start()
        {
            Run(BLL.MegVii.WSService.StartListening);
        }

        private static void Run(ThreadStart server)
        {
            new Thread(server) { IsBackground = true }.Start();
        }
    }
}
