// Stand-in for Microsoft SQL Server, which cannot be had here: a TDS 7.4 listener on a loopback port
// that Microsoft.Data.SqlClient connects to with Encrypt=False, backed by SQLite (Engine.cs). Each
// database name is its own SQLite file in the data folder, made by the setup scripts it is given;
// a login to any other database fails with error 4060. It answers the T-SQL that this project
// sends, and no more.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Allevik.SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    readonly TcpListener listener; readonly string data; readonly CancellationTokenSource stop = new();
    internal readonly AppLocks Locks = new();
    int sessions = 50;
    public StandInServer(string data, IPAddress address, int port = 0) { this.data = Directory.CreateDirectory(data).FullName; listener = new(address, port); }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    internal string PathOf(string database) => Path.Combine(data, database + ".db");

    /// <summary>
    /// Makes the database anew from its setup scripts.
    /// </summary>
    public void Setup(string database, params string[] scripts)
    {
        foreach (var file in Directory.GetFiles(data, database + ".db*")) File.Delete(file);
        Run(database, scripts);
    }
    /// <summary>
    /// Runs scripts on the database, like sqlcmd: GO separates the batches.
    /// </summary>
    public void Run(string database, params string[] scripts)
    {
        using var engine = new Engine(PathOf(database), Locks);
        engine.Exec("PRAGMA journal_mode=WAL");
        foreach (var script in scripts)
            foreach (var batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
            {
                engine.Run(batch, new Dictionary<string, object?>(), false, out var error);
                if (error is not null) throw new InvalidOperationException($"{Path.GetFileName(script)}: {error.Message}");
            }
    }
    public void Start() { listener.Start(); _ = Accept(); }
    async Task Accept()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); } catch (OperationCanceledException) { return; }
            var session = new TdsSession(this, client, (ushort)Interlocked.Increment(ref sessions));
            _ = Task.Run(session.Run);
        }
    }
    public void Dispose() { stop.Cancel(); listener.Stop(); }
}

/// <summary>
/// One client connection: prelogin, login, batches, sp_executesql calls, transaction requests,
/// attention and the pooled connection's reset.
/// </summary>
sealed class TdsSession(StandInServer server, TcpClient client, ushort spid)
{
    static readonly IReadOnlyDictionary<string, object?> None = new Dictionary<string, object?>();
    Stream stream = null!; Engine? engine; byte packetId; long transactions;

    internal void Run()
    {
        using (client)
            try
            {
                stream = client.GetStream();
                while (Receive() is { } message && Handle(message.Type, message.Status, message.Body)) { }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
            finally { engine?.Dispose(); }
    }

    (byte Type, byte Status, byte[] Body)? Receive()
    {
        var body = new MemoryStream(); var header = new byte[8]; byte type = 0, status = 0; var first = true;
        while (true)
        {
            if (!Fill(header)) return null;
            if (first) { type = header[0]; status = header[1]; first = false; }
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!Fill(payload)) return null;
            body.Write(payload);
            if ((header[1] & 1) != 0) return (type, status, body.ToArray());
        }
    }
    bool Fill(byte[] buffer) { for (int n = 0, r; n < buffer.Length; n += r) if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0) return false; return true; }

    bool Handle(byte type, byte status, byte[] body)
    {
        var w = new TdsWriter(); var open = true;
        try
        {
            // The client's PRELOGIN body is never read here: every client gets the same fixed
            // answer, whereas SQL Server answers according to the options the client sends.
            if (type == 18) Prelogin(w);
            else if (type == 16) open = Login(body, w);
            else if (engine is null) return false;
            else
            {
                if ((status & 0x08) != 0) engine.Reset();
                if (type == 1) { var skip = BinaryPrimitives.ReadInt32LittleEndian(body); Results(w, engine.Run(Encoding.Unicode.GetString(body, skip, body.Length - skip), None, false, out var error), error, false); }
                else if (type == 3) Rpc(new TdsReader(body), w);
                else if (type == 14) Transaction(new TdsReader(body), w);
                else if (type == 6) w.Done(0xFD, 0x20, 0);
                else throw new TsqlError(50000, $"TDS packet type {type} is not supported.");
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            // Any failure other than a TsqlError goes back as error 50000, and every
            // SqliteException as 1222 whatever SQLite reported, where SQL Server sends the number
            // of the actual failure.
            w = new TdsWriter(); w.Error(e is TsqlError t ? t.Number : e is Microsoft.Data.Sqlite.SqliteException ? 1222 : 50000, e.Message); w.Done(0xFD, 0x02, 0);
        }
        stream.Write(w.Packets(4, spid, ref packetId));
        return open;
    }

    static void Prelogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off), then the data.
        (byte Token, byte[] Data)[] options = [(0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0])];
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options) { w.Byte(token); w.Byte((byte)(offset >> 8)); w.Byte((byte)offset); w.Byte(0); w.Byte((byte)data.Length); offset += data.Length; }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
    }

    /// <summary>
    /// No user name or password is read or checked: every login to an existing database file
    /// succeeds, unlike SQL Server, which authenticates the login first.
    /// </summary>
    bool Login(byte[] body, TdsWriter w)
    {
        var at = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(68)); var length = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(70));
        // An empty database name opens master here, where SQL Server would use the login's default
        // database.
        var database = length == 0 ? "master" : Encoding.Unicode.GetString(body, at, length * 2);
        if (!File.Exists(server.PathOf(database)))
        {
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11); w.Done(0xFD, 0x02, 0);
            return false;
        }
        engine = new Engine(server.PathOf(database), server.Locks);
        w.EnvChange(1, Encoding.Unicode.GetBytes(database), [], true);
        w.EnvChange(7, TdsWriter.Collation, [], false);
        const string program = "Microsoft SQL Server";
        w.Byte(0xAD); w.U16(1 + 4 + 1 + program.Length * 2 + 4); w.Byte(1); w.Bytes([0x74, 0, 0, 4]); w.BVarchar(program); w.Bytes([16, 0, 0x03, 0xE8]);
        w.Done(0xFD, 0, 0);
        return true;
    }

    void Rpc(TdsReader r, TdsWriter w)
    {
        // Only a call by procedure ID 10 is taken; a procedure named in the call gets error 2812,
        // where SQL Server would run it if it exists.
        if (r.U16() != 0xFFFF) throw new TsqlError(2812, "Only sp_executesql is supported.");
        if (r.U16() != 10) throw new TsqlError(2812, "Only sp_executesql is supported.");
        r.U16();
        string sql = ""; var unnamed = 0; var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (r.More)
        {
            var name = r.Text(r.Byte()); r.Byte(); var value = r.Value();
            if (name.Length > 0) parameters[name] = value; else if (unnamed++ == 0) sql = (string)value!;
        }
        Results(w, engine!.Run(sql, parameters, true, out var error), error, true);
    }

    void Transaction(TdsReader r, TdsWriter w)
    {
        var request = r.U16(); var descriptor = BitConverter.GetBytes(transactions);
        try
        {
            // Only begin, commit and rollback requests change anything. Any other request, such as
            // a savepoint, still gets a plain DONE without being carried out, unlike SQL Server.
            if (request == 5) { engine!.Begin(); descriptor = BitConverter.GetBytes(++transactions); w.EnvChange(8, descriptor, [], false); }
            else if (request is 7 or 8) { engine!.End(request == 7); w.EnvChange(request == 7 ? (byte)9 : (byte)10, [], descriptor, false); }
            w.Done(0xFD, 0, 0);
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { w.Error(1222, "Lock request time out period exceeded."); w.Done(0xFD, 0x02, 0); }
    }

    /// <summary>
    /// One DONE (DONEINPROC in a call) per statement, then the error, or the call's return status
    /// and DONEPROC.
    /// </summary>
    static void Results(TdsWriter w, List<Outcome> outcomes, TsqlError? error, bool rpc)
    {
        for (var i = 0; i < outcomes.Count; i++)
        {
            if (outcomes[i].Set is { } set) w.Set(set);
            var last = i == outcomes.Count - 1 && error is null && !rpc;
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, (last ? 0 : 0x01) | 0x10, outcomes[i].Count);
        }
        if (error is not null) { w.Error(error.Number, error.Message); w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0); }
        else if (rpc) { w.Byte(0x79); w.I32(0); w.Done(0xFE, 0, 0); }
        else if (outcomes.Count == 0) w.Done(0xFD, 0, 0);
    }
}

sealed class TdsReader(byte[] body)
{
    int at = BinaryPrimitives.ReadInt32LittleEndian(body); // past ALL_HEADERS
    internal bool More => at < body.Length;
    internal byte Byte() => body[at++];
    internal int U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at)); at += 2; return v; }
    internal ReadOnlySpan<byte> Span(int n) { var s = body.AsSpan(at, n); at += n; return s; }
    internal string Text(int chars) => Encoding.Unicode.GetString(Span(chars * 2));

    /// <summary>
    /// A parameter's TYPE_INFO and value, as AddWithValue and the typed parameters send them.
    /// </summary>
    internal object? Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x24 or 0x6F:
                {
                    Byte(); int n = Byte(); if (n == 0) return null; var s = Span(n);
                    return type switch
                    {
                        0x26 => n switch { 1 => (long)s[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(s), 4 => BinaryPrimitives.ReadInt32LittleEndian(s), _ => BinaryPrimitives.ReadInt64LittleEndian(s) },
                        0x68 => s[0] != 0,
                        0x6D => n == 4 ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadDoubleLittleEndian(s),
                        0x24 => new Guid(s),
                        _ => n == 8 ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(s)).AddTicks(BinaryPrimitives.ReadUInt32LittleEndian(s[4..]) * TimeSpan.TicksPerSecond / 300)
                            : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(s)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(s[2..]))
                    };
                }
            case 0x6A or 0x6C:
                {
                    Byte(); Byte(); int scale = Byte(), n = Byte(); if (n == 0) return null;
                    var positive = Byte() == 1; var value = (decimal)new BigInteger(Span(n - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
                {
                    var max = U16(); if (type is not (0xA5 or 0xAD)) Span(5);
                    byte[]? data;
                    if (max == 0xFFFF)
                    {
                        var total = BinaryPrimitives.ReadInt64LittleEndian(Span(8)); if (total == -1) return null;
                        var chunks = new MemoryStream();
                        for (int n; (n = BinaryPrimitives.ReadInt32LittleEndian(Span(4))) > 0;) chunks.Write(Span(n));
                        data = chunks.ToArray();
                    }
                    else { var n = U16(); data = n == 0xFFFF ? null : Span(n).ToArray(); }
                    return data is null ? null : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : type is 0xA7 or 0xAF ? Encoding.Latin1.GetString(data) : data;
                }
            case 0x63 or 0x23 or 0x22: // ntext, text, image: long statements arrive as ntext
                {
                    Span(4); if (type != 0x22) Span(5);
                    var n = BinaryPrimitives.ReadInt32LittleEndian(Span(4)); if (n == -1) return null;
                    var data = Span(n);
                    return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Latin1.GetString(data) : data.ToArray();
                }
            case 0x28:
                {
                    int n = Byte(); if (n == 0) return null; var s = Span(3);
                    return DateTime.MinValue.AddDays(s[0] | s[1] << 8 | s[2] << 16);
                }
            case 0x29 or 0x2A or 0x2B:
                {
                    int scale = Byte(), n = Byte(); if (n == 0) return null; var s = Span(n); var size = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    long time = 0; for (var i = 0; i < size; i++) time |= (long)s[i] << (8 * i);
                    time *= (long)Math.Pow(10, 7 - scale);
                    if (type == 0x29) return new TimeSpan(time);
                    var moment = DateTime.MinValue.AddDays(s[size] | s[size + 1] << 8 | s[size + 2] << 16).AddTicks(time);
                    return type == 0x2A ? moment : new DateTimeOffset(moment, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(s[(size + 3)..])));
                }
            default: throw new TsqlError(8016, $"Parameter type 0x{type:X2} is not supported.");
        }
    }
}

/// <summary>
/// Tokens into packets of 4096 bytes. A PLP chunk never spans two packets: a packet may end early.
/// </summary>
sealed class TdsWriter
{
    internal static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    const int Payload = 4096 - 8;
    readonly MemoryStream packet = new(); readonly List<byte[]> packets = [];
    void Emit() { packets.Add(packet.ToArray()); packet.SetLength(0); }
    internal void Bytes(ReadOnlySpan<byte> b)
    {
        while (b.Length > 0) { var n = Math.Min(b.Length, Payload - (int)packet.Length); packet.Write(b[..n]); b = b[n..]; if (packet.Length == Payload) Emit(); }
    }
    internal void Byte(byte b) => Bytes([b]);
    internal void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); Bytes(s); }
    internal void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Bytes(s); }
    internal void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Bytes(s); }
    internal void BVarchar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    internal void Done(byte token, int status, long count) { Byte(token); U16(status); U16(0); I64(count); }
    internal void Error(int number, string message, byte severity = 16)
    {
        Byte(0xAA); U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 14 + 1 + 4); I32(number); Byte(1); Byte(severity);
        U16(message.Length); Bytes(Encoding.Unicode.GetBytes(message)); BVarchar("StandIn"); Byte(0); I32(1);
    }
    /// <summary>ENVCHANGE; text values count characters, byte values bytes.</summary>
    internal void EnvChange(byte type, byte[] value, byte[] old, bool text)
    {
        Byte(0xE3); U16(3 + value.Length + old.Length); Byte(type);
        Byte((byte)(text ? value.Length / 2 : value.Length)); Bytes(value); Byte((byte)(text ? old.Length / 2 : old.Length)); Bytes(old);
    }

    internal void Set(ResultSet set)
    {
        Byte(0x81); U16(set.Columns.Length);
        foreach (var c in set.Columns)
        {
            I32(0); U16(0x09);
            switch (c.Kind)
            {
                case Kind.Int: Bytes([0x26, 4]); break;
                case Kind.SmallInt: Bytes([0x26, 2]); break;
                case Kind.BigInt: Bytes([0x26, 8]); break;
                case Kind.Bit: Bytes([0x68, 1]); break;
                case Kind.Decimal: Bytes([0x6A, 17, 38, (byte)c.Scale]); break;
                case Kind.Float: Bytes([0x6D, 8]); break;
                case Kind.Text: Byte(0xE7); U16(c.Long ? 0xFFFF : 8000); Bytes(Collation); break;
                case Kind.Binary: Byte(0xA5); U16(c.Long ? 0xFFFF : 8000); break;
                case Kind.Guid: Bytes([0x24, 16]); break;
                case Kind.DateTime: Bytes([0x2A, 7]); break;
                default: Byte(0x28); break;
            }
            BVarchar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
        foreach (var row in set.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < row.Length; i++) Value(set.Columns[i], row[i]);
        }
    }

    void Value(Column c, object? v)
    {
        if (v is null) { if (c.Kind is Kind.Text or Kind.Binary) { if (c.Long) I64(-1); else U16(0xFFFF); } else Byte(0); return; }
        switch (c.Kind)
        {
            case Kind.Int: Byte(4); I32((int)v); break;
            case Kind.SmallInt: Byte(2); U16((ushort)(short)v); break;
            case Kind.BigInt: Byte(8); I64((long)v); break;
            case Kind.Bit: Byte(1); Byte((bool)v ? (byte)1 : (byte)0); break;
            case Kind.Float: Byte(8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case Kind.Decimal:
                {
                    var d = (decimal)v; var bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale)));
                    Byte(17); Byte(d < 0 ? (byte)0 : (byte)1); I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0); break;
                }
            case Kind.Text or Kind.Binary:
                {
                    var data = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    if (!c.Long) { U16(data.Length); Bytes(data); break; }
                    I64(data.Length);
                    for (var rest = data.AsSpan(); rest.Length > 0;)
                    {
                        if (Payload - packet.Length < 6) Emit();
                        var n = Math.Min(rest.Length, (Payload - (int)packet.Length - 4) & ~1);
                        I32(n); Bytes(rest[..n]); rest = rest[n..];
                    }
                    I32(0); break;
                }
            case Kind.Guid: Byte(16); Bytes(((Guid)v).ToByteArray()); break;
            case Kind.DateTime:
                {
                    var d = (DateTime)v; Byte(8); var ticks = d.TimeOfDay.Ticks;
                    for (var i = 0; i < 5; i++) Byte((byte)(ticks >> (8 * i)));
                    Days(d); break;
                }
            default: Byte(3); Days((DateTime)v); break;
        }
    }
    void Days(DateTime d) { var days = (d.Date - DateTime.MinValue).Days; Bytes([(byte)days, (byte)(days >> 8), (byte)(days >> 16)]); }

    internal byte[] Packets(byte type, ushort spid, ref byte id)
    {
        if (packet.Length > 0 || packets.Count == 0) Emit();
        var all = new MemoryStream();
        for (var i = 0; i < packets.Count; i++)
        {
            var length = packets[i].Length + 8;
            all.Write([type, i == packets.Count - 1 ? (byte)1 : (byte)0, (byte)(length >> 8), (byte)length, (byte)(spid >> 8), (byte)spid, id++, 0]);
            all.Write(packets[i]);
        }
        return all.ToArray();
    }
}
