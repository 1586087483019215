// Stand-in for Microsoft SQL Server, used because SQL Server cannot be had on these machines.
// A small TDS 7.4 server on 127.0.0.1 (no encryption) that keeps each database in a SQLite file
// and runs the subset of T-SQL this project sends (see Translator.cs and Engine.cs).
// This file: command line, listener and the TDS protocol (packets, login, batches, RPC, tokens).
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 14330; string data = "data", user = "sa", password = null;
        var scripts = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
            switch (a)
            {
                case "--port": port = int.Parse(v); i++; break;
                case "--data": data = v; i++; break;
                case "--user": user = v; i++; break;
                case "--password": password = v; i++; break;
                case "--script": scripts.Add(v); i++; break;
                default: Console.Error.WriteLine("usage: SqlServer --port N --data DIR [--user U --password P] [--script F.sql ...]"); return 2;
            }
        }
        Directory.CreateDirectory(data);
        var server = new Server(Path.GetFullPath(data), user, password);
        server.EnsureDatabase("master");
        // the scripts run one after another in one session, as sqlcmd -i a.sql,b.sql does
        using (var s = new Session(server, "master"))
            foreach (var f in scripts)
            {
                var sink = new TokenWriter();
                s.ExecuteBatchText(File.ReadAllText(f), sink, true);
                if (sink.FirstError != null) { Console.Error.WriteLine($"{f}: {sink.FirstError}"); return 1; }
                Console.WriteLine($"ran {f}");
            }
        // Only the loopback address is listened on, so no other machine can connect, unlike SQL
        // Server.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        foreach (var sig in new[] { System.Runtime.InteropServices.PosixSignal.SIGTERM, System.Runtime.InteropServices.PosixSignal.SIGINT })
            System.Runtime.InteropServices.PosixSignalRegistration.Create(sig, _ => { listener.Stop(); Environment.Exit(0); });
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsConnection(server, client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection: reads TDS messages, answers with token streams.</summary>
class TdsConnection
{
    readonly Server server; readonly TcpClient client; readonly NetworkStream net;
    Session session; int packetSize = 4096; static int spidSeq = 50; readonly int spid = Interlocked.Increment(ref spidSeq);

    public TdsConnection(Server server, TcpClient client) { this.server = server; this.client = client; net = client.GetStream(); client.NoDelay = true; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                if ((status & 0x08) != 0 || (status & 0x10) != 0) session?.Reset();
                switch (type)
                {
                    case 0x12: Send(PreLoginReply()); break;
                    case 0x10: if (!Login(payload)) return; break;
                    case 0x01: Batch(payload); break;
                    case 0x03: Rpc(payload); break;
                    case 0x0E: TransactionManager(payload); break;
                    case 0x06: { var w = new TokenWriter(); w.Done(0x20, 0, 0); Send(w.Finish()); break; }
                    // Other message types that SQL Server accepts, such as SSPI or bulk load,
                    // close the connection here.
                    default: Console.Error.WriteLine($"unsupported TDS packet type {type}"); return;
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine("connection error: " + e); }
        finally { session?.Dispose(); client.Close(); }
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var ms = new MemoryStream(); byte type = 0, firstStatus = 0; bool first = true;
        var h = new byte[8];
        while (true)
        {
            if (!ReadFull(h, 8)) return (0, 0, null);
            int len = (h[2] << 8) | h[3];
            var body = new byte[len - 8];
            if (!ReadFull(body, body.Length)) return (0, 0, null);
            if (first) { type = h[0]; firstStatus = h[1]; first = false; }
            ms.Write(body);
            if ((h[1] & 0x01) != 0) return (type, firstStatus, ms.ToArray());
        }
    }

    bool ReadFull(byte[] b, int n)
    {
        int o = 0;
        while (o < n) { int r = net.Read(b, o, n - o); if (r <= 0) return false; o += r; }
        return true;
    }

    void Send(byte[] payload)
    {
        int max = packetSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var p = new byte[n + 8];
            p[0] = 0x04; p[1] = (byte)(off + n >= payload.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = id++;
            Buffer.BlockCopy(payload, off, p, 8, n);
            net.Write(p);
            off += n;
        } while (off < payload.Length);
    }

    static byte[] PreLoginReply()
    {
        // options: VERSION(6) ENCRYPTION(1)=NOT_SUP INSTOPT(1) THREADID(0) MARS(1)
        byte[][] vals = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var ms = new MemoryStream(); int off = vals.Length * 5 + 1;
        for (int i = 0; i < vals.Length; i++)
        {
            ms.WriteByte((byte)i); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off);
            ms.WriteByte(0); ms.WriteByte((byte)vals[i].Length); off += vals[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var v in vals) ms.Write(v);
        return ms.ToArray();
    }

    bool Login(byte[] p)
    {
        string Str(int at) { int o = BitConverter.ToUInt16(p, at), n = BitConverter.ToUInt16(p, at + 2); return Encoding.Unicode.GetString(p, o, n * 2); }
        int reqSize = BitConverter.ToInt32(p, 8);
        string user = Str(40), db = Str(68);
        int po = BitConverter.ToUInt16(p, 44), pn = BitConverter.ToUInt16(p, 46);
        var pw = new byte[pn * 2];
        for (int i = 0; i < pw.Length; i++) { int b = p[po + i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
        string password = Encoding.Unicode.GetString(pw);
        var w = new TokenWriter();
        // With no password configured, any password is accepted. SQL Server checks the password of
        // a SQL login.
        if (!string.Equals(user, server.User, StringComparison.OrdinalIgnoreCase) || (server.Password != null && password != server.Password))
        {
            w.Error(18456, 14, 1, $"Login failed for user '{user}'.");
            w.Done(0x02, 0, 0); Send(w.Finish()); return false;
        }
        if (string.IsNullOrEmpty(db)) db = "master";
        var dbName = server.FindDatabase(db);
        if (dbName == null)
        {
            w.Error(4060, 11, 1, $"Cannot open database \"{db}\" requested by the login. The login failed.");
            w.Done(0x02, 0, 0); Send(w.Finish()); return false;
        }
        session = new Session(server, dbName) { Spid = spid };
        if (reqSize >= 512 && reqSize <= 32767) packetSize = reqSize;
        w.EnvChange(1, dbName, "master");
        w.Info(5701, $"Changed database context to '{dbName}'.");
        w.EnvCollation();
        w.EnvChange(2, "us_english", "");
        w.LoginAck();
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(0, 0, 0);
        Send(w.Finish());
        return true;
    }

    static int SkipAllHeaders(byte[] p) => p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;

    void Batch(byte[] p)
    {
        int o = SkipAllHeaders(p);
        string sql = Encoding.Unicode.GetString(p, o, p.Length - o);
        var w = new TokenWriter();
        session.ExecuteBatchText(sql, w, false);
        Send(w.Finish());
    }

    void TransactionManager(byte[] p)
    {
        int o = SkipAllHeaders(p); int req = BitConverter.ToUInt16(p, o);
        var w = new TokenWriter();
        try
        {
            // Only begin, commit and rollback requests act, and the name and isolation level sent
            // with a begin request are not read. Other requests, such as a save point or
            // distributed transaction requests, get a plain DONE and do nothing, where SQL Server
            // carries them out.
            if (req == 5) { session.BeginTran(); w.EnvTran(8, true); }
            else if (req == 7) { session.CommitTran(); w.EnvTran(9, false); }
            else if (req == 8) { session.RollbackTran(); w.EnvTran(10, false); }
            w.Done(0, 0, 0);
        }
        catch (Exception e) { w.Error(3902, 16, 1, e.Message); w.Done(0x02, 0, 0); }
        Send(w.Finish());
    }

    void Rpc(byte[] p)
    {
        var r = new TdsReader(p, SkipAllHeaders(p));
        var w = new TokenWriter();
        while (!r.End)
        {
            string name; int nl = r.U16();
            // Other procedure ids, such as the sp_cursor family, get a name that no stored
            // procedure has, so the call fails with "Could not find stored procedure".
            if (nl == 0xFFFF) { int id = r.U16(); name = id switch { 10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare", _ => "proc#" + id }; }
            else name = r.Chars(nl);
            r.U16(); // option flags
            var ps = new List<RpcParam>();
            while (!r.End && r.Peek() != 0xFF && r.Peek() != 0x80)
            {
                var rp = new RpcParam { Name = r.Chars(r.U8()) };
                rp.Status = r.U8();
                rp.Type = TdsType.ReadTypeInfo(r);
                rp.Value = rp.Type.ReadValue(r);
                ps.Add(rp);
            }
            session.ExecuteRpc(name, ps, w);
            if (!r.End) r.U8();
        }
        Send(w.Finish());
    }
}

public class RpcParam { public string Name; public byte Status; public TdsType Type; public object Value; public bool IsOutput => (Status & 1) != 0; }

public class TdsReader
{
    readonly byte[] b; int o;
    public TdsReader(byte[] b, int o) { this.b = b; this.o = o; }
    public bool End => o >= b.Length;
    public int Peek() => b[o];
    public byte U8() => b[o++];
    public int U16() { int v = BitConverter.ToUInt16(b, o); o += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(b, o); o += 4; return v; }
    public long I64() { long v = BitConverter.ToInt64(b, o); o += 8; return v; }
    public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, o, r, 0, n); o += n; return r; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(b, o, n * 2); o += n * 2; return s; }
}

/// <summary>A TDS wire type: reads parameter values sent by the client and writes result/return values.</summary>
public class TdsType
{
    public byte Code; public int MaxLen; public byte Prec, Scale; public byte[] Collation;
    public bool Plp => MaxLen == 0xFFFF && (Code == 0xA5 || Code == 0xA7 || Code == 0xE7 || Code == 0xAD || Code == 0xAF || Code == 0xEF);
    public static readonly byte[] DefaultCollation = { 0x04, 0x08, 0xD0, 0x00, 0x00 }; // Chinese_PRC_CI_AS (LCID 0x0804)

    public static TdsType ReadTypeInfo(TdsReader r)
    {
        var t = new TdsType { Code = r.U8() };
        switch (t.Code)
        {
            case 0x30: t.MaxLen = 1; break; case 0x32: t.MaxLen = 1; break; case 0x34: t.MaxLen = 2; break; case 0x38: t.MaxLen = 4; break;
            case 0x3A: t.MaxLen = 4; break; case 0x3B: t.MaxLen = 4; break; case 0x3C: t.MaxLen = 8; break; case 0x3D: t.MaxLen = 8; break;
            case 0x3E: t.MaxLen = 8; break; case 0x7A: t.MaxLen = 4; break; case 0x7F: t.MaxLen = 8; break; case 0x1F: break;
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: t.MaxLen = r.U8(); break;
            case 0x6A: case 0x6C: t.MaxLen = r.U8(); t.Prec = r.U8(); t.Scale = r.U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = r.U8(); break;
            case 0xA5: case 0xAD: t.MaxLen = r.U16(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.MaxLen = r.U16(); t.Collation = r.Bytes(5); break;
            case 0x23: case 0x63: t.MaxLen = r.I32(); t.Collation = r.Bytes(5); break;
            case 0x22: t.MaxLen = r.I32(); break;
            case 0xF1: if (r.U8() != 0) throw new NotSupportedException("typed xml parameter"); t.MaxLen = 0xFFFF; break;
            // Parameter types that SQL Server accepts, such as sql_variant, user-defined types and
            // table-valued parameters, are rejected here.
            default: throw new NotSupportedException($"parameter type 0x{t.Code:X2}");
        }
        return t;
    }

    static byte[] ReadPlp(TdsReader r)
    {
        long total = r.I64();
        if (total == -1) return null;
        var ms = new MemoryStream();
        while (true) { int n = r.I32(); if (n == 0) break; ms.Write(r.Bytes(n)); }
        return ms.ToArray();
    }

    /// <summary>
    /// Only a collation with LCID 0x0804 decodes with GBK; every other collation decodes as
    /// Latin-1. SQL Server uses the code page of whatever collation was sent.
    /// </summary>
    Encoding Ansi() => Collation != null && (Collation[0] | (Collation[1] << 8) | ((Collation[2] & 0x0F) << 16)) == 0x0804 ? Server.Gbk : Encoding.Latin1;

    /// <summary>Value as long, double, decimal, string, byte[], DateTime, bool or null.</summary>
    public object ReadValue(TdsReader r)
    {
        int len;
        switch (Code)
        {
            case 0x1F: return null;
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x7F:
                return Fixed(Code, r.Bytes(MaxLen));
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                len = r.U8(); if (len == 0) return null;
                var bytes = r.Bytes(len);
                return Code switch
                {
                    0x26 => len switch { 1 => (long)bytes[0], 2 => (long)BitConverter.ToInt16(bytes), 4 => (long)BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) },
                    0x68 => bytes[0] != 0,
                    0x6D => len == 4 ? (double)BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
                    0x6E => Fixed(len == 4 ? (byte)0x7A : (byte)0x3C, bytes),
                    0x6F => Fixed(len == 4 ? (byte)0x3A : (byte)0x3D, bytes),
                    _ => new Guid(bytes).ToString().ToUpperInvariant(),
                };
            case 0x6A: case 0x6C:
                {
                    len = r.U8(); if (len == 0) return null;
                    int sign = r.U8(); var mag = new BigInteger(r.Bytes(len - 1), true, false);
                    decimal d = (decimal)mag / (decimal)BigInteger.Pow(10, Scale);
                    return sign == 1 ? d : -d;
                }
            case 0x28: len = r.U8(); return len == 0 ? null : new DateTime(1, 1, 1).AddDays(Int24(r.Bytes(3)));
            case 0x29: case 0x2A: case 0x2B:
                {
                    len = r.U8(); if (len == 0) return null;
                    int tl = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                    var tb = r.Bytes(tl); ulong ticks = 0;
                    for (int i = tl - 1; i >= 0; i--) ticks = (ticks << 8) | tb[i];
                    var time = TimeSpan.FromTicks((long)ticks * (long)Math.Pow(10, 7 - Scale));
                    if (Code == 0x29) return new DateTime(1900, 1, 1) + time;
                    var dt = new DateTime(1, 1, 1).AddDays(Int24(r.Bytes(3))) + time;
                    if (Code == 0x2B) dt = dt.AddMinutes(BitConverter.ToInt16(r.Bytes(2)));
                    return dt;
                }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xF1:
                {
                    byte[] data;
                    if (Plp || Code == 0xF1) data = ReadPlp(r);
                    else { len = r.U16(); data = len == 0xFFFF ? null : r.Bytes(len); }
                    if (data == null) return null;
                    if (Code == 0xA5 || Code == 0xAD) return data;
                    return Code == 0xA7 || Code == 0xAF ? Ansi().GetString(data) : Encoding.Unicode.GetString(data);
                }
            case 0x22: case 0x23: case 0x63:
                {
                    len = r.I32(); if (len == -1) return null;
                    var data = r.Bytes(len);
                    return Code == 0x22 ? data : Code == 0x23 ? Ansi().GetString(data) : Encoding.Unicode.GetString(data);
                }
        }
        throw new NotSupportedException($"parameter type 0x{Code:X2}");
    }

    static int Int24(byte[] b) => b[0] | (b[1] << 8) | (b[2] << 16);

    static object Fixed(byte code, byte[] b) => code switch
    {
        0x30 => (long)b[0], 0x32 => b[0] != 0, 0x34 => (long)BitConverter.ToInt16(b), 0x38 => (long)BitConverter.ToInt32(b), 0x7F => BitConverter.ToInt64(b),
        0x3B => (double)BitConverter.ToSingle(b), 0x3E => BitConverter.ToDouble(b),
        0x3C => (decimal)(((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m,
        0x7A => BitConverter.ToInt32(b) / 10000m,
        0x3D => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)),
        0x3A => new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)),
        _ => throw new NotSupportedException()
    };

    /// <summary>The wire type that a T-SQL type is sent as.</summary>
    public static TdsType For(TType t, bool longData)
    {
        switch (t?.Name ?? "int")
        {
            case "tinyint": return new TdsType { Code = 0x26, MaxLen = 1 };
            case "smallint": return new TdsType { Code = 0x26, MaxLen = 2 };
            case "int": return new TdsType { Code = 0x26, MaxLen = 4 };
            case "bigint": return new TdsType { Code = 0x26, MaxLen = 8 };
            case "bit": return new TdsType { Code = 0x68, MaxLen = 1 };
            case "float": return new TdsType { Code = 0x6D, MaxLen = 8 };
            case "real": return new TdsType { Code = 0x6D, MaxLen = 4 };
            // money and smallmoney go out as decimal(19,4), not as the money types SQL Server
            // sends.
            case "money": case "smallmoney": return new TdsType { Code = 0x6A, MaxLen = 17, Prec = 19, Scale = 4 };
            case "decimal": case "numeric":
                return new TdsType { Code = 0x6A, MaxLen = 17, Prec = (byte)(t.P is > 0 and <= 38 ? t.P : 18), Scale = (byte)Math.Clamp(t.S, 0, 38) };
            // All these date and time types go out as the legacy datetime type, so date,
            // datetime2, smalldatetime and datetimeoffset lose the wire types SQL Server gives
            // them.
            case "datetime": case "datetime2": case "smalldatetime": case "date": case "datetimeoffset":
                return new TdsType { Code = 0x6F, MaxLen = 8 };
            case "uniqueidentifier": return new TdsType { Code = 0x24, MaxLen = 16 };
            case "binary": case "varbinary": case "image": case "timestamp": case "rowversion":
                return new TdsType { Code = 0xA5, MaxLen = longData ? 0xFFFF : 8000 };
            // Every type not named above, including char, varchar, text, xml and time, is sent as
            // nvarchar. SQL Server sends each with its own type.
            default: return new TdsType { Code = 0xE7, MaxLen = longData ? 0xFFFF : 8000, Collation = DefaultCollation };
        }
    }

    public void WriteTypeInfo(BinaryWriter w)
    {
        w.Write(Code);
        switch (Code)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: w.Write((byte)MaxLen); break;
            case 0x6A: w.Write((byte)MaxLen); w.Write(Prec); w.Write(Scale); break;
            case 0xA5: w.Write((ushort)MaxLen); break;
            case 0xE7: w.Write((ushort)MaxLen); w.Write(Collation ?? DefaultCollation); break;
        }
    }

    public void WriteValue(BinaryWriter w, object v)
    {
        if (v is DBNull) v = null;
        switch (Code)
        {
            case 0x26:
                {
                    long? l = Conv.ToLong(v);
                    if (l == null) { w.Write((byte)0); return; }
                    w.Write((byte)MaxLen);
                    if (MaxLen == 1) w.Write((byte)l.Value); else if (MaxLen == 2) w.Write((short)l.Value); else if (MaxLen == 4) w.Write((int)l.Value); else w.Write(l.Value);
                    return;
                }
            case 0x68: { var b = Conv.ToBool(v); if (b == null) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(b.Value ? 1 : 0)); } return; }
            case 0x6D:
                {
                    var d = Conv.ToDouble(v);
                    if (d == null) { w.Write((byte)0); return; }
                    w.Write((byte)MaxLen); if (MaxLen == 4) w.Write((float)d.Value); else w.Write(d.Value); return;
                }
            case 0x6A:
                {
                    var d = Conv.ToDecimal(v);
                    if (d == null) { w.Write((byte)0); return; }
                    decimal rd = Math.Round(d.Value, Math.Min((int)Scale, 28), MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(rd); int e = (bits[3] >> 16) & 0xFF;
                    var mant = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                    var scaled = mant * BigInteger.Pow(10, Math.Max(0, Scale - e));
                    if (bits[3] < 0) scaled = -scaled;
                    var mag = BigInteger.Abs(scaled).ToByteArray(true, false);
                    var buf = new byte[16]; Array.Copy(mag, buf, Math.Min(16, mag.Length));
                    w.Write((byte)17); w.Write((byte)(scaled.Sign < 0 ? 0 : 1)); w.Write(buf); return;
                }
            case 0x6F:
                {
                    var dt = Conv.ToDateTime(v);
                    if (dt == null) { w.Write((byte)0); return; }
                    // Values before 1753, which date and datetime2 can hold in SQL Server, are
                    // raised to the datetime minimum. The time of day is cut to steps of 1/300
                    // second.
                    var x = dt.Value; if (x < new DateTime(1753, 1, 1)) x = new DateTime(1753, 1, 1);
                    int days = (int)(x.Date - new DateTime(1900, 1, 1)).TotalDays;
                    uint ticks = (uint)Math.Round((x - x.Date).TotalMilliseconds * 0.3);
                    w.Write((byte)8); w.Write(days); w.Write(ticks); return;
                }
            case 0x24:
                {
                    if (v is string s && Guid.TryParse(s, out var g) || v is byte[] gb && gb.Length == 16 && (g = new Guid(gb)) != Guid.Empty) { w.Write((byte)16); w.Write(g.ToByteArray()); }
                    else w.Write((byte)0);
                    return;
                }
            case 0xA5: case 0xE7:
                {
                    byte[] data = v == null ? null : Code == 0xA5 ? Conv.ToBytes(v) : Encoding.Unicode.GetBytes(Conv.ToStr(v));
                    if (MaxLen == 0xFFFF)
                    {
                        if (data == null) { w.Write(ulong.MaxValue); return; }
                        w.Write((ulong)data.Length);
                        if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                        w.Write(0); return;
                    }
                    if (data == null) { w.Write((ushort)0xFFFF); return; }
                    w.Write((ushort)data.Length); w.Write(data); return;
                }
        }
        throw new NotSupportedException($"result type 0x{Code:X2}");
    }
}

/// <summary>Builds one reply: a stream of TDS tokens. DONE tokens get the MORE bit except the last.</summary>
public class TokenWriter
{
    readonly MemoryStream ms = new(); readonly BinaryWriter w;
    long lastDonePos = -1; public string FirstError;
    public TokenWriter() { w = new BinaryWriter(ms, Encoding.Unicode); }

    void BVarChar(string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    void USVarChar(string s) { s ??= ""; w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    byte[] Sub(Action<BinaryWriter> f) { var m = new MemoryStream(); var b = new BinaryWriter(m); f(b); b.Flush(); return m.ToArray(); }

    public void EnvChange(byte type, string nv, string ov)
    {
        var body = Sub(b => { b.Write(type); b.Write((byte)nv.Length); b.Write(Encoding.Unicode.GetBytes(nv)); b.Write((byte)ov.Length); b.Write(Encoding.Unicode.GetBytes(ov)); });
        w.Write((byte)0xE3); w.Write((ushort)body.Length); w.Write(body);
    }
    public void EnvCollation()
    {
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(TdsType.DefaultCollation); w.Write((byte)0);
    }
    public void EnvTran(byte type, bool begin)
    {
        // Every transaction gets the same descriptor, where SQL Server hands out a distinct one
        // for each transaction.
        var desc = new byte[8]; desc[0] = 1;
        w.Write((byte)0xE3); w.Write((ushort)11); w.Write(type);
        if (begin) { w.Write((byte)8); w.Write(desc); w.Write((byte)0); } else { w.Write((byte)0); w.Write((byte)8); w.Write(desc); }
    }
    public void LoginAck()
    {
        var prog = "Microsoft SQL Server";
        var body = Sub(b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); b.Write((byte)prog.Length); b.Write(Encoding.Unicode.GetBytes(prog)); b.Write(new byte[] { 16, 0, 0x07, 0xD0 }); });
        w.Write((byte)0xAD); w.Write((ushort)body.Length); w.Write(body);
    }
    void Message(byte token, int number, byte cls, byte state, string msg, string proc, int line)
    {
        var body = Sub(b =>
        {
            b.Write(number); b.Write(state); b.Write(cls);
            b.Write((ushort)msg.Length); b.Write(Encoding.Unicode.GetBytes(msg));
            // Messages always name the server SQLSTANDIN rather than the instance name SQL Server
            // reports.
            var srv = "SQLSTANDIN"; b.Write((byte)srv.Length); b.Write(Encoding.Unicode.GetBytes(srv));
            proc ??= ""; b.Write((byte)proc.Length); b.Write(Encoding.Unicode.GetBytes(proc));
            b.Write(line);
        });
        w.Write(token); w.Write((ushort)body.Length); w.Write(body);
    }
    public void Error(int number, byte cls, byte state, string msg, string proc = null, int line = 1)
    { FirstError ??= msg; Message(0xAA, number, cls, state, msg, proc, line); }
    public void Info(int number, string msg) => Message(0xAB, number, 0, 1, msg, null, 1);

    public void Done(ushort status, ushort curCmd, long count, byte token = 0xFD)
    {
        w.Write(token); lastDonePos = ms.Position; w.Write((ushort)(status | 0x01)); w.Write(curCmd); w.Write(count);
    }
    public void ReturnStatus(int v) { w.Write((byte)0x79); w.Write(v); }
    public void ReturnValue(int ordinal, string name, TdsType t, object v)
    {
        w.Write((byte)0xAC); w.Write((ushort)ordinal); BVarChar(name); w.Write((byte)1);
        w.Write(0); w.Write((ushort)0x0001); t.WriteTypeInfo(w); t.WriteValue(w, v);
    }

    public void ResultSet(ResultSet rs)
    {
        var types = new TdsType[rs.Columns.Count];
        w.Write((byte)0x81); w.Write((ushort)rs.Columns.Count);
        for (int i = 0; i < types.Length; i++)
        {
            var c = rs.Columns[i];
            bool longData = rs.Rows.Any(r => r[i] is string s && s.Length > 4000 || r[i] is byte[] b && b.Length > 8000);
            types[i] = TdsType.For(c.Type, longData);
            w.Write(0); w.Write((ushort)(0x0001 | 0x0008)); types[i].WriteTypeInfo(w); BVarChar(c.Name);
        }
        foreach (var row in rs.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++) types[i].WriteValue(w, row[i]);
        }
    }

    public byte[] Finish()
    {
        w.Flush();
        if (lastDonePos < 0) Done(0, 0, 0);
        w.Flush();
        var buf = ms.ToArray();
        buf[lastDonePos] &= 0xFE;
        return buf;
    }
}
