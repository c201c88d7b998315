// Stand-in for SQL Server in SYDALOR's tests, not a SQL Server. It speaks the part of TDS 7.4 that
// System.Data.SqlClient (Mono 6.8) uses: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC sp_executesql,
// transaction manager requests, SqlBulkCopy (INSERT BULK + BULK_LOAD) and attention; it listens on 127.0.0.1 only.
//
//   dotnet SqlServerStandIn.dll --port 14333 --db /tmp/sydalor.db --schema path/to/schema.sql [--log]
//
// The schema file (T-SQL DDL) is applied when the database file is new.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 0; string db = null, schema = null; bool log = false;
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length: port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--db" when i + 1 < args.Length: db = args[++i]; break;
                case "--schema" when i + 1 < args.Length: schema = args[++i]; break;
                case "--log": log = true; break;
                default: port = 0; i = args.Length; break;
            }
        if (port <= 0 || db == null)
        {
            Console.Error.WriteLine("usage: SqlServerStandIn --port N --db FILE.db [--schema schema.sql] [--log]");
            return 2;
        }
        Db database;
        try { database = new Db(db, schema) { Log = log }; }
        catch (Exception e) { Console.Error.WriteLine("stand-in: cannot open the database: " + e.Message); return 1; }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + " (database " + db + ")");
        int spid = 50;
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            var conn = new Connection(client, database, Interlocked.Increment(ref spid));
            new Thread(conn.Run) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection (one session).</summary>
public sealed class Connection
{
    readonly TcpClient client; readonly NetworkStream net; readonly Db db; readonly Session s;
    int packetSize = 4096;
    string database = "SYDALOR";

    public Connection(TcpClient c, Db d, int spid) { client = c; net = c.GetStream(); db = d; s = new Session { Db = d, Spid = spid }; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                if ((status & 0x18) != 0 && type != 0x12 && type != 0x10) db.Reset(s, (status & 0x10) != 0);
                var w = new TdsWriter();
                try { Handle(type, payload, w); }
                catch (Exception e) when (e is not IOException and not SocketException)
                {
                    w = new TdsWriter();
                    w.Error(e is SqlError se ? se.Number : 50000, "Stand-in could not read the request: " + e.Message);
                    w.Done(TdsWriter.DONE, 0x02, 0, 0);
                }
                Send(0x04, w.ToArray());   // every reply, PRELOGIN's included, is a tabular-result message
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            db.Reset(s, false);
            client.Close();
        }
    }

    void Handle(byte type, byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        switch (type)
        {
            case 0x12: PreLogin(w); break;
            case 0x10: Login(r, w); break;
            case 0x01:   // SQL batch
                r.SkipAllHeaders();
                s.Params.Clear();
                db.RunBatch(s, r.Ucs2((payload.Length - r.Pos) / 2), w, false);
                break;
            case 0x03: Rpc(r, w); break;
            case 0x0E:   // transaction manager request
                r.SkipAllHeaders();
                db.Transaction(s, r.U16(), w);
                break;
            case 0x07: Bulk(r, w); break;
            // The reply to the previous request has already been sent before this message is read,
            // so there is nothing running to stop; only DONE_ATTN is returned. SQL Server cancels
            // the request in progress.
            case 0x06: w.Done(TdsWriter.DONE, 0x20, 0, 0); break;   // attention: acknowledge
            default: throw new NotSupportedException("TDS message type " + type);
        }
    }

    void PreLogin(TdsWriter w)
    {
        // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS; then the data
        byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int off = data.Length * 5 + 1;
        var head = new List<byte>(); var body = new List<byte>();
        for (int i = 0; i < data.Length; i++)
        {
            head.AddRange(new[] { (byte)i, (byte)(off >> 8), (byte)off, (byte)(data[i].Length >> 8), (byte)data[i].Length });
            body.AddRange(data[i]); off += data[i].Length;
        }
        head.Add(0xFF);
        w.Raw(head.Concat(body).ToArray());
    }

    /// <summary>
    /// Any user name and password are accepted, and the requested database name is echoed back
    /// without checking that it exists. SQL Server rejects a login it cannot authenticate or a
    /// database it does not have.
    /// </summary>
    void Login(TdsReader r, TdsWriter w)
    {
        uint requested = BitConverter.ToUInt32(r.Buf, 8);
        int dbOff = BitConverter.ToUInt16(r.Buf, 68), dbLen = BitConverter.ToUInt16(r.Buf, 70);
        if (dbLen > 0) { r.Pos = dbOff; database = r.Ucs2(dbLen); }
        if (requested >= 512 && requested <= 32767) packetSize = (int)requested;
        w.EnvChange(1, database, "master");
        w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.LoginAck();
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(TdsWriter.DONE, 0, 0, 0);
    }

    void Rpc(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        while (r.Pos < r.Buf.Length)
        {
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#proc") : r.Ucs2(nameLen);
            r.U16();   // option flags
            var ps = new List<(string Name, TypeInfo T, object V)>();
            while (r.Pos < r.Buf.Length && r.Buf[r.Pos] != 0xFF && r.Buf[r.Pos] != 0xFE)
            {
                string name = r.Ucs2(r.U8());
                r.U8();   // status (output parameters are not supported)
                var ti = r.TypeInfo();
                ps.Add((name, ti, r.Value(ti)));
            }
            bool more = r.Pos < r.Buf.Length;
            if (more) r.U8();
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0 || ps[0].V is not string stmt)
            {
                w.Error(2812, "Could not find stored procedure '" + proc + "' (the stand-in runs sp_executesql only).");
                w.Done(TdsWriter.DONEPROC, (ushort)(0x02 | (more ? 1 : 0)), 0, 0);
                continue;
            }
            s.Params.Clear();
            // The loop starts at the third argument, so the parameter-definition string that
            // sp_executesql takes second is never parsed and parameter types come only from each
            // parameter's TYPE_INFO. SQL Server declares the parameters from that string.
            for (int i = 2; i < ps.Count; i++)
                s.Params[ps[i].Name] = new Param { Name = ps[i].Name, SqlName = "@p" + i, Value = ps[i].V, IsString = ps[i].T.IsString };
            db.RunBatch(s, stmt, w, true);
            if (more) w.SetMoreOnLastDone();
        }
    }

    void Bulk(TdsReader r, TdsWriter w)
    {
        var cols = new List<string>(); var types = new List<TypeInfo>(); var rows = new List<object[]>();
        while (r.Pos < r.Buf.Length)
        {
            byte tok = r.U8();
            if (tok == 0x81)
            {
                int n = r.U16(); if (n == 0xFFFF) n = 0;
                for (int i = 0; i < n; i++)
                {
                    r.U32(); r.U16();   // user type, flags
                    var ti = r.TypeInfo();
                    if (ti.Type is 0x22 or 0x23 or 0x63) { int parts = r.U8(); for (int p = 0; p < parts; p++) r.Ucs2(r.U16()); }
                    types.Add(ti); cols.Add(r.Ucs2(r.U8()));
                }
            }
            else if (tok == 0xD1) { var row = new object[types.Count]; for (int i = 0; i < row.Length; i++) row[i] = r.Value(types[i], true); rows.Add(row); }
            else if (tok == 0xFD) { r.Pos += 12; }
            else throw new NotSupportedException("bulk load token 0x" + tok.ToString("X2"));
        }
        db.BulkInsert(s, cols, rows, w);
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var ms = new MemoryStream(); byte type = 0, status = 0; var head = new byte[8];
        while (true)
        {
            if (!Fill(head)) return (0, 0, null);
            if (ms.Length == 0) { type = head[0]; status = head[1]; }
            int len = (head[2] << 8) | head[3];
            var body = new byte[len - 8];
            if (!Fill(body)) return (0, 0, null);
            ms.Write(body);
            if ((head[1] & 0x01) != 0) return (type, status, ms.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        int got = 0;
        while (got < b.Length) { int n = net.Read(b, got, b.Length - got); if (n <= 0) return false; got += n; }
        return true;
    }

    void Send(byte type, byte[] data)
    {
        int max = packetSize - 8, off = 0; byte id = 1;
        var buf = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            buf.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(s.Spid >> 8), (byte)s.Spid, id++, 0 });
            buf.Write(data, off, n); off += n;
        } while (off < data.Length);
        net.Write(buf.GetBuffer(), 0, (int)buf.Length);
    }
}

public sealed class TypeInfo
{
    public byte Type; public int Len; public byte Prec, Scale; public bool Plp;
    public bool IsString => Type is 0xE7 or 0xEF or 0xA7 or 0xAF or 0x23 or 0x63;
}

/// <summary>Reads TDS request data: headers, TYPE_INFO and values (RPC parameters and bulk rows).</summary>
public sealed class TdsReader
{
    public readonly byte[] Buf; public int Pos;
    public TdsReader(byte[] b) { Buf = b; }
    public byte U8() => Buf[Pos++];
    public int U16() { int v = BitConverter.ToUInt16(Buf, Pos); Pos += 2; return v; }
    public uint U32() { uint v = BitConverter.ToUInt32(Buf, Pos); Pos += 4; return v; }
    public int I32() { int v = BitConverter.ToInt32(Buf, Pos); Pos += 4; return v; }
    public ulong U64() { ulong v = BitConverter.ToUInt64(Buf, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = Buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Ucs2(int chars) { string v = Encoding.Unicode.GetString(Buf, Pos, chars * 2); Pos += chars * 2; return v; }
    public void SkipAllHeaders() { if (Buf.Length >= 4) { uint total = BitConverter.ToUInt32(Buf, 0); if (total >= 4 && total <= Buf.Length) Pos = (int)total; } }

    public TypeInfo TypeInfo()
    {
        var t = new TypeInfo { Type = U8() };
        switch (t.Type)
        {
            case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x7F: break;
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: t.Len = U8(); break;
            case 0x6A: case 0x6C: case 0x37: case 0x3F: t.Len = U8(); t.Prec = U8(); t.Scale = U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = U8(); break;
            case 0xA5: case 0xAD: t.Len = U16(); t.Plp = t.Len == 0xFFFF; break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.Len = U16(); t.Plp = t.Len == 0xFFFF; Pos += 5; break;
            case 0x22: t.Len = I32(); break;
            case 0x23: case 0x63: t.Len = I32(); Pos += 5; break;
            // Here any other type, such as xml or sql_variant, throws NotSupportedException, which
            // Run reports as error 50000. SQL Server accepts these types.
            default: throw new NotSupportedException("TDS data type 0x" + t.Type.ToString("X2") + " is not supported by the stand-in");
        }
        return t;
    }

    static readonly DateTime Base1900 = new(1900, 1, 1);

    public object Value(TypeInfo t, bool bulkRow = false)
    {
        switch (t.Type)
        {
            case 0x1F: return null;
            case 0x30: return U8();
            case 0x32: return U8() != 0;
            case 0x34: { short v = BitConverter.ToInt16(Buf, Pos); Pos += 2; return v; }
            case 0x38: return I32();
            case 0x7F: return (long)U64();
            case 0x3B: { float f = BitConverter.ToSingle(Buf, Pos); Pos += 4; return (double)f; }
            case 0x3E: { double d = BitConverter.ToDouble(Buf, Pos); Pos += 8; return d; }
            case 0x3D: return DateTime8();
            case 0x3A: return SmallDateTime();
            case 0x3C: return Money8();
            case 0x7A: return I32() / 10000m;
        }
        if (t.Type is 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF)
        {
            byte[] b;
            if (t.Plp)
            {
                ulong total = U64(); if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                while (true) { uint n = U32(); if (n == 0) break; ms.Write(Buf, Pos, (int)n); Pos += (int)n; }
                b = ms.ToArray();
            }
            else { int n = U16(); if (n == 0xFFFF) return null; b = Bytes(n); }
            return t.Type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : t.Type is 0xA7 or 0xAF ? Encoding.Latin1.GetString(b) : b;
        }
        if (t.Type is 0x22 or 0x23 or 0x63)
        {
            if (bulkRow) { int tp = U8(); if (tp == 0) return null; Pos += tp + 8; }
            int n = I32(); if (n < 0) return null;
            var b = Bytes(n);
            return t.Type == 0x63 ? Encoding.Unicode.GetString(b) : t.Type == 0x23 ? Encoding.Latin1.GetString(b) : b;
        }
        int len = U8();
        if (len == 0) return null;
        switch (t.Type)
        {
            case 0x26: return len switch { 1 => U8(), 2 => (short)U16(), 4 => I32(), _ => (long)U64() };
            case 0x68: return U8() != 0;
            case 0x6D: if (len == 4) { float f = BitConverter.ToSingle(Buf, Pos); Pos += 4; return (double)f; } else { double d = BitConverter.ToDouble(Buf, Pos); Pos += 8; return d; }
            case 0x6E: return len == 4 ? I32() / 10000m : Money8();
            case 0x6F: return len == 4 ? SmallDateTime() : DateTime8();
            case 0x24: return new Guid(Bytes(16));
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                {
                    bool pos = U8() == 1;
                    var mag = new BigInteger(Bytes(len - 1), isUnsigned: true);
                    decimal m = (decimal)mag / Pow10(t.Scale);
                    return pos ? m : -m;
                }
            case 0x28: return new DateTime(1, 1, 1).AddDays(Int24());
            case 0x29: return new TimeSpan(TimeUnits(len, t.Scale));
            case 0x2A: { long time = TimeUnits(len - 3, t.Scale); return new DateTime(1, 1, 1).AddDays(Int24()).AddTicks(time); }
            case 0x2B:
                {
                    long time = TimeUnits(len - 5, t.Scale); var utc = new DateTime(1, 1, 1).AddDays(Int24()).AddTicks(time);
                    short off = (short)U16(); return new DateTimeOffset(utc.AddMinutes(off), TimeSpan.FromMinutes(off));
                }
        }
        throw new NotSupportedException("TDS data type 0x" + t.Type.ToString("X2"));
    }

    static decimal Pow10(int n) { decimal p = 1; for (int i = 0; i < n; i++) p *= 10; return p; }
    int Int24() { int v = Buf[Pos] | (Buf[Pos + 1] << 8) | (Buf[Pos + 2] << 16); Pos += 3; return v; }
    long TimeUnits(int n, byte scale)
    {
        long v = 0; for (int i = 0; i < n; i++) v |= (long)Buf[Pos + i] << (8 * i); Pos += n;
        for (int i = scale; i < 7; i++) v *= 10;
        return v;   // 100 ns ticks
    }
    DateTime DateTime8() { int days = I32(); uint ticks = U32(); return Base1900.AddDays(days).AddTicks((long)Math.Round(ticks * 10000000.0 / 300)); }
    DateTime SmallDateTime() { int days = U16(); int mins = U16(); return Base1900.AddDays(days).AddMinutes(mins); }
    decimal Money8() { long hi = I32(); long lo = U32(); return ((hi << 32) | lo) / 10000m; }
}

/// <summary>Writes TDS response tokens; the connection splits the result into packets.</summary>
public sealed class TdsWriter
{
    public const byte INTN = 0x26, BITN = 0x68, DATETIMN = 0x6F, DECIMALN = 0x6A, FLTN = 0x6D, NVARCHAR = 0xE7, BIGVARBIN = 0xA5;
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream ms = new();
    long lastDoneStatus = -1, lastDoneEnd = -1;
    public string ErrorText;

    public byte[] ToArray() => ms.ToArray();
    public void Raw(byte[] b) => ms.Write(b);
    void B(byte b) => ms.WriteByte(b);
    void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    void I32(int v) => ms.Write(BitConverter.GetBytes(v));
    void I64(long v) => ms.Write(BitConverter.GetBytes(v));
    void BVar(string s) { B((byte)s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVar(string s) { U16(s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string nv, string ov)
    {
        B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVar(nv); BVar(ov);
    }

    public void EnvChange(byte type, byte[] nv, byte[] ov)
    {
        B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B((byte)nv.Length); ms.Write(nv); B((byte)ov.Length); ms.Write(ov);
    }

    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4);
        B(1); ms.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVar(prog); ms.Write(new byte[] { 15, 0, 0x07, 0xD0 });
    }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        B(token); lastDoneStatus = ms.Position; U16(status); U16(curCmd); I64(count); lastDoneEnd = ms.Position;
    }

    /// <summary>End of a SQL batch: the last token must be a DONE without DONE_MORE.</summary>
    public void FinishBatch()
    {
        if (lastDoneEnd == ms.Length && lastDoneStatus >= 0) { var b = ms.GetBuffer(); b[lastDoneStatus] &= 0xFE; }
        else Done(DONE, (ushort)(ErrorText != null ? 2 : 0), 0, 0);
    }

    public void SetMoreOnLastDone() { if (lastDoneStatus >= 0) ms.GetBuffer()[lastDoneStatus] |= 0x01; }

    public void Error(int number, string msg, byte cls = 16)
    {
        ErrorText ??= msg;
        if (msg.Length > 4000) msg = msg[..4000];
        const string server = "localhost";
        B(0xAA); U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4);
        I32(number); B(1); B(cls); UsVar(msg); BVar(server); BVar(""); I32(1);
    }

    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void Result(ResultSet rs, bool rows)
    {
        B(0x81); U16(rs.Cols.Count);
        foreach (var c in rs.Cols)
        {
            I32(0); U16(1 | (c.Identity ? 0x10 : 0) | 0x08);   // always nullable: SqlClient reads a non-nullable column in the fixed-length format
            B(c.Type);
            switch (c.Type)
            {
                case DECIMALN: B(17); B(c.Prec); B(c.Scale); break;
                case NVARCHAR: U16(0xFFFF); ms.Write(Collation); break;
                case BIGVARBIN: U16(0xFFFF); break;
                default: B((byte)c.Len); break;
            }
            BVar(c.Name ?? "");
        }
        if (!rows) return;
        foreach (var row in rs.Rows)
        {
            B(0xD1);
            for (int i = 0; i < rs.Cols.Count; i++) Value(rs.Cols[i], row[i]);
        }
    }

    void Value(Column c, object v)
    {
        if (c.Type is NVARCHAR or BIGVARBIN)
        {
            if (v == null) { I64(-1); return; }
            var b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
            I64(b.Length); if (b.Length > 0) { I32(b.Length); ms.Write(b); } I32(0);
            return;
        }
        if (v == null) { B(0); return; }
        switch (c.Type)
        {
            case INTN:
                {
                    long l = Convert.ToInt64(v, CultureInfo.InvariantCulture); B((byte)c.Len);
                    ms.Write(BitConverter.GetBytes(l), 0, c.Len); break;
                }
            case BITN: B(1); B((bool)v ? (byte)1 : (byte)0); break;
            case FLTN: B(8); ms.Write(BitConverter.GetBytes((double)v)); break;
            case DATETIMN:
                {
                    var d = (DateTime)v; var base1900 = new DateTime(1900, 1, 1);
                    int days = (d.Date - base1900).Days; long ticks = (long)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    B(8); I32(days); I32((int)ticks); break;
                }
            case DECIMALN:
                {
                    decimal m = (decimal)v; decimal p = 1; for (int i = 0; i < c.Scale; i++) p *= 10;
                    var mag = new BigInteger(decimal.Truncate(Math.Abs(m) * p));
                    var bytes = mag.ToByteArray(isUnsigned: true, isBigEndian: false);
                    B(17); B(m >= 0 ? (byte)1 : (byte)0);
                    var buf = new byte[16]; Array.Copy(bytes, buf, Math.Min(16, bytes.Length)); ms.Write(buf);
                    break;
                }
        }
    }
}
