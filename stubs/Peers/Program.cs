// Starts the stand-ins of the outside hosts on 127.0.0.1 for a run of the program by hand:
// mono Peers.exe [folder [parkid]]   (the terminal photo server serves folder/terminal, the car
// park's picture server folder/carpark, the health codes' red and yellow ID numbers come from
// folder/health/red.txt and yellow.txt; with a parkid a JiaShun car park connects to the program)
using System;
using System.IO;
using System.Threading;

namespace Peers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "data/peers";
            HrWeb hr = new HrWeb(18080);
            new PhotoServer(8090, Path.Combine(folder, "terminal"));
            new FaceLockCloud(18092, "Basic a3MtbG9jazprcy1sb2NrLXNlY3JldA=="); // FaceLockUrl, FaceLockToken of Web.config
            new BrinezaBox(18081);
            new WOCloud(18091, "ks-app", "ks-app-key", "ks-app-secret");
            HealthCodes health = new HealthCodes(18090, "0123456789abcdeffedcba9876543210", "00112233445566778899aabbccddeeff");
            foreach (string colour in new[] { "red", "yellow" })
            {
                string file = Path.Combine(folder, "health", colour + ".txt"); // one ID number a line
                foreach (string id in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    if (id.Trim() != "") (colour == "red" ? health.Red : health.Yellow)[id.Trim()] = true;
            }
            new SnapshotServer(8091, Path.Combine(folder, "carpark"));
            JiaShunPark park = args.Length > 1 ? new JiaShunPark(18010, args[1]) : null;
            Console.WriteLine("stand-ins: HR web :18080, terminal photos :8090, face-lock cloud :18092, BRINEZA box API :18081, WO cloud :18091, health codes :18090 (" + health.Red.Count + " red, " + health.Yellow.Count + " yellow), car-park pictures :8091" + (park == null ? "" : ", car park " + args[1] + " -> :18010"));
            park?.Send("checkKey");
            for (int n = 0; ; n++)
            {
                Thread.Sleep(1000);
                if (park != null && n % 10 == 0) park.Send("heartbeat");
                while (park != null && park.Received.TryTake(out var m)) Console.WriteLine("car park received: " + m.ToString(Newtonsoft.Json.Formatting.None));
                while (hr.Photos.TryDequeue(out HrWeb.Photo p))
                {
                    Console.WriteLine("HR web: photo of employee " + p.EmpId + " (" + p.Base64.Length + " chars) from " + p.ECode);
                }
            }
        }
    }
}
