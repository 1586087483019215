// Stand-in for a JiaShun (佳顺) car-park system: it connects to the program's TCP server, sends
// checkKey and heartbeat, and answers each whitelist or visitor push as the car park does
// (plate registered, already there, deleted, or not there), keeping its whitelist of plates
// with the card id it gave each. Every message it receives is kept in Received.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class JiaShunPark : IDisposable
    {
        public readonly string ParkId;
        public readonly BlockingCollection<JObject> Received = new BlockingCollection<JObject>();
        public readonly Dictionary<string, string> Whitelist = new Dictionary<string, string>();
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;

        public JiaShunPark(int port, string parkId)
        {
            ParkId = parkId;
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
            new Thread(Read) { IsBackground = true }.Start();
        }

        /// <summary>Sends {"service":service,"parkid":ParkId}.</summary>
        public void Send(string service)
        {
            Send(new JObject { ["service"] = service, ["parkid"] = ParkId });
        }

        private void Send(JObject message)
        {
            byte[] b = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            lock (stream) stream.Write(b, 0, b.Length);
        }

        /// <summary>The next received message of this service (null after the timeout).</summary>
        public JObject Next(string service, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            JObject m;
            while (Received.TryTake(out m, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if ((string)m["service"] == service) return m;
            }
            return null;
        }

        /// <summary>Splits what arrives into whole JSON objects (they come without delimiters).</summary>
        private void Read()
        {
            Decoder utf8 = Encoding.UTF8.GetDecoder();
            byte[] bytes = new byte[65536];
            char[] chars = new char[65536];
            StringBuilder text = new StringBuilder();
            int depth = 0, n;
            bool quoted = false, escaped = false;
            try
            {
                while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    int count = utf8.GetChars(bytes, 0, n, chars, 0);
                    for (int i = 0; i < count; i++)
                    {
                        char c = chars[i];
                        text.Append(c);
                        if (escaped) escaped = false;
                        else if (quoted) { escaped = c == '\\'; quoted = c != '"'; }
                        else if (c == '"') quoted = true;
                        else if (c == '{') depth++;
                        else if (c == '}' && --depth == 0)
                        {
                            JObject m = JObject.Parse(text.ToString());
                            text.Clear();
                            if (m["operate_type"] != null) Answer(m);
                            Received.Add(m);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private void Answer(JObject push)
        {
            string plate = (string)push["car_number"], service = (string)push["service"];
            bool add = (int)push["operate_type"] == 1, had;
            string cardId;
            lock (Whitelist)
            {
                had = Whitelist.TryGetValue(plate, out cardId);
                if (add && !had) Whitelist[plate] = cardId = "C" + (Whitelist.Count + 1);
                if (!add) Whitelist.Remove(plate);
            }
            int code = add ? (had ? 2 : 0) : (had ? 0 : 1);
            string message = add ? (had ? "注册固定车失败,车牌号重复" : "注册固定车成功") : (had ? "删除固定车成功" : "删除固定车失败,card_id 不存在");
            Send(new JObject
            {
                ["service"] = service, ["parkid"] = ParkId, ["uuid"] = push["uuid"], ["card_id"] = cardId ?? (string)push["card_id"],
                ["car_number"] = plate, ["result_code"] = code, ["message"] = service == "visitor_sync" && code == 0 ? "成功" : message
            });
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
