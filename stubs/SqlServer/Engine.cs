// Stand-in for SQL Server in SYDALOR's tests, not a SQL Server: runs translated T-SQL on SQLite
// (Microsoft.Data.Sqlite) and describes the results with SQL Server column types.
//
// Concurrency design: ONE shared SqliteConnection, used under one lock for the whole of each request
// (a batch, an RPC, a transaction request or a bulk load); results are buffered and written to the socket
// outside the lock, so a slow or idle client never holds it. A SqlTransaction of one TDS connection is a
// SQLite transaction on the shared connection, owned by that session. While it is open, OTHER sessions:
// - read at once, inside it (they see its uncommitted rows, as with NOLOCK);
// - write only after it ends (as SQL Server's locks would make them wait), so that its rollback never undoes
//   their writes; but after 10 s of waiting a write runs inside it anyway, so code that writes through a second
//   connection while its own transaction is open is slowed down, never deadlocked;
// - begin a transaction of their own only after it ends (up to 20 s, then error 1222).
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public sealed class Column
{
    public string Name; public byte Type; public int Len; public byte Prec, Scale; public bool Identity;
}

public sealed class ResultSet { public List<Column> Cols = new(); public List<object[]> Rows = new(); }

public sealed class Param { public string Name; public string SqlName; public object Value; public bool IsString; }

public sealed class Session : ITranslationContext
{
    public int Spid { get; set; }
    public bool NoCount, FmtOnly;
    public object ScopeIdentity { get; set; }
    public int TranCount { get; set; }
    public long TranId;
    public string BulkTable; public bool BulkKeepNulls;
    public Dictionary<string, Param> Params = new(StringComparer.OrdinalIgnoreCase);
    public Db Db;
    public string ParamName(string name) => Params.TryGetValue(name, out var p) ? p.SqlName : null;
    public bool ParamIsString(string name) => Params.TryGetValue(name, out var p) && p.IsString;
    public bool? ColumnIsText(string column) => Db.ColumnIsText(column);
}

public sealed class TableInfo { public string Name; public string Identity; public List<(string Name, string Type)> Cols = new(); }

public sealed class Db
{
    public readonly object Lock = new();
    readonly SqliteConnection conn;
    readonly Dictionary<string, TableInfo> tables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, bool?> textCols = new(StringComparer.OrdinalIgnoreCase);
    Session txOwner; long tranSeq;
    public bool Log;

    public Db(string path, string schemaPath)
    {
        conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        Exec("PRAGMA journal_mode=WAL");
        // SQL Server's default collation is case-insensitive for all letters and ignores trailing spaces:
        // NOCASE (the collation of the text columns) and LIKE are replaced to behave so (SQLite's fold ASCII only)
        conn.CreateCollation("NOCASE", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        // newid() returns an upper-case string, not a uniqueidentifier value.
        conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        conn.CreateFunction("like", (string p, string v) => p == null || v == null ? null : (bool?)Like(p, v, null), true);
        conn.CreateFunction("like", (string p, string v, string e) => p == null || v == null ? null : (bool?)Like(p, v, e), true);
        LoadSchema();
        if (tables.Count == 0 && schemaPath != null)   // a new (empty) database: apply the schema
        {
            var s = new Session { Db = this, Spid = 1 };
            var w = new TdsWriter();
            Exec("BEGIN");
            RunBatch(s, File.ReadAllText(schemaPath), w, false);
            if (w.ErrorText != null) { Exec("ROLLBACK"); throw new Exception("schema " + schemaPath + ": " + w.ErrorText); }
            Exec("COMMIT");
            LoadSchema();
        }
    }

    readonly Dictionary<string, System.Text.RegularExpressions.Regex> likes = new();

    /// <summary>T-SQL LIKE: % _ [set] [^set], case-insensitive.</summary>
    bool Like(string pattern, string value, string escape)
    {
        string key = pattern + "\0" + escape;
        if (!likes.TryGetValue(key, out var re))
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (escape != null && escape.Length > 0 && c == escape[0] && i + 1 < pattern.Length) { sb.Append(System.Text.RegularExpressions.Regex.Escape(pattern[++i].ToString())); continue; }
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int e = pattern.IndexOf(']', i + 1); string set = pattern.Substring(i + 1, e - i - 1); i = e;
                    bool neg = set.StartsWith('^'); if (neg) set = set[1..];
                    sb.Append('[').Append(neg ? "^" : "").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                }
                else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
            }
            // LIKE ignores case here whatever the column's collation, where SQL Server matches
            // case under a case-sensitive collation.
            re = new System.Text.RegularExpressions.Regex(sb.Append('$').ToString(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (likes.Count > 1000) likes.Clear();
            likes[key] = re;
        }
        return re.IsMatch(value);
    }

    void Exec(string sql) { using var c = conn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    void LoadSchema()
    {
        tables.Clear(); textCols.Clear();
        var names = new List<(string, string)>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
            using var r = c.ExecuteReader(); while (r.Read()) names.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        foreach (var (name, sql) in names)
        {
            var t = new TableInfo { Name = name };
            using var c = conn.CreateCommand(); c.CommandText = "PRAGMA table_info(\"" + name + "\")";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                string col = r.GetString(1), type = r.GetString(2);
                t.Cols.Add((col, type));
                if (r.GetInt64(5) == 1 && type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) && sql.Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase)) t.Identity = col;
                bool text = IsTextType(type);
                textCols[col] = textCols.TryGetValue(col, out bool? prev) && prev != text ? null : text;
            }
            tables[name] = t;
        }
    }

    public bool? ColumnIsText(string col) => textCols.TryGetValue(col, out bool? t) ? t : null;
    static bool IsTextType(string t) { t = t.ToUpperInvariant(); return t.Contains("CHAR") || t.Contains("TEXT") || t.StartsWith("UNIQUEIDENTIFIER") || t.StartsWith("XML") || t.StartsWith("SYSNAME"); }

    // ------------------------------------------------------------------ requests
    /// <summary>Runs a SQL batch (rpc=false) or the statement of sp_executesql (rpc=true), writing tokens to w.</summary>
    public void RunBatch(Session s, string sql, TdsWriter w, bool rpc)
    {
        lock (Lock)
        {
            s.ScopeIdentity = null;
            if (Log) Console.Error.WriteLine("[" + s.Spid + "] " + (rpc ? "RPC " : "SQL ") + sql.Trim() + (s.Params.Count > 0 ? "  -- " + string.Join(", ", s.Params.Values.Select(p => p.Name + "=" + Show(p.Value))) : ""));
            try
            {
                // The first statement that throws ends the batch and later statements don't run,
                // where SQL Server goes on to the next statement after most statement errors, such
                // as a duplicate key.
                foreach (var stmt in Tsql.Split(Tsql.Parse(sql))) Statement(s, stmt, w, rpc);
            }
            catch (SqlError e) { Fail(w, e.Number, e.Message, rpc); }
            catch (SqliteException e) { var (n, m) = MapError(e); Fail(w, n, m, rpc); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            { Fail(w, 245, "Conversion failed: " + e.Message, rpc); }
            catch (Exception e) { Fail(w, 50000, "Stand-in error: " + e.Message, rpc); }
            // An RPC always returns status 0, even when it failed.
            if (rpc) { w.ReturnStatus(0); w.Done(TdsWriter.DONEPROC, (ushort)(w.ErrorText != null ? 2 : 0), 0xE0, 0); }
            else w.FinishBatch();
        }
    }

    void Fail(TdsWriter w, int number, string msg, bool rpc)
    {
        if (Log) Console.Error.WriteLine("   ERROR " + number + ": " + msg);
        w.Error(number, msg);
        w.Done(rpc ? TdsWriter.DONEINPROC : TdsWriter.DONE, 0x02 | 0x01, 0, 0);
    }

    static string Show(object v) => v == null ? "NULL" : v is string str && str.Length > 60 ? "'" + str[..60] + "...'(" + str.Length + ")" : v is string s2 ? "'" + s2 + "'" : System.Convert.ToString(v, CultureInfo.InvariantCulture);

    static (int, string) MapError(SqliteException e)
    {
        var mm = System.Text.RegularExpressions.Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.?$", System.Text.RegularExpressions.RegexOptions.Singleline);
        string raw = mm.Success ? mm.Groups[1].Value : e.Message;
        string Tail(string p) => raw[(raw.IndexOf(p, StringComparison.Ordinal) + p.Length)..].Trim();
        if (raw.Contains("no such table:")) return (208, "Invalid object name '" + Tail("no such table:") + "'.");
        if (raw.Contains("no such column:")) return (207, "Invalid column name '" + Tail("no such column:") + "'.");
        if (raw.Contains("ambiguous column name:")) return (209, "Ambiguous column name '" + Tail("ambiguous column name:") + "'.");
        // Every unique failure is reported as 2627, including one on a unique index, for which SQL
        // Server uses 2601; the message carries SQLite's text.
        if (raw.Contains("UNIQUE constraint failed")) return (2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint (" + raw + "). Cannot insert duplicate key.");
        // Every syntax error gets number 102 with SQLite's wording, not SQL Server's message.
        if (raw.Contains("syntax error") || raw.Contains("incomplete input")) return (102, "Incorrect syntax (stand-in, SQLite said: " + raw + ").");
        return (50000, "Stand-in SQL error (SQLite said: " + raw + ").");
    }

    void Statement(Session s, List<Node> st, TdsWriter w, bool rpc)
    {
        string k = st[0].IsGroup ? "(" : st[0].T.ToUpperInvariant();
        string k2 = st.Count > 1 && !st[1].IsGroup ? st[1].T.ToUpperInvariant() : "";
        byte done = rpc ? TdsWriter.DONEINPROC : TdsWriter.DONE;
        switch (k)
        {
            case "SET":
                {
                    bool on = st.Count > 2 && st[^1].Is("ON");
                    if (k2 == "NOCOUNT") s.NoCount = on; else if (k2 == "FMTONLY") s.FmtOnly = on;
                    return;   // SET ANSI_NULLS, TRANSACTION ISOLATION LEVEL, TEXTSIZE, ...: accepted, nothing to do
                }
            case "EXEC": case "EXECUTE": Exec(s, st, w, done); return;
            case "INSERT" when k2 == "BULK":
                {
                    int g = st.FindIndex(x => x.IsGroup);
                    s.BulkTable = st.GetRange(2, (g < 0 ? st.Count : g) - 2).Where(x => x.IsName).Last().T;
                    s.BulkKeepNulls = st.Any(x => x.IsGroup && x.Kids.Any(y => y.Is("KEEP_NULLS")));
                    if (!tables.ContainsKey(s.BulkTable)) throw new SqlError(208, "Invalid object name '" + s.BulkTable + "'.");
                    w.Done(done, 0x01, 0xC3, 0);
                    return;
                }
            case "CREATE" when k2 == "TABLE":
                Run(s, Tsql.CreateTable(st, s), w, done, k, st);
                LoadSchema();
                return;
        }
        Run(s, Tsql.Translate(st, s), w, done, k, st);
    }

    void Exec(Session s, List<Node> st, TdsWriter w, byte done)
    {
        int i = 1; string proc = null;
        while (i < st.Count && (st[i].IsName || (st[i].K == TK.Dot && !st[i].IsGroup))) { if (st[i].IsName) proc = st[i].T; i++; }
        if (proc != null && proc.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase) && i < st.Count && st[i].K == TK.Str)
        {
            string name = st[i].T; int dot = name.LastIndexOf('.'); name = name[(dot + 1)..].Trim('[', ']', '"');
            if (!tables.TryGetValue(name, out var t)) throw new SqlError(208, "Invalid object name '" + name + "'.");
            var rs = new ResultSet();
            rs.Cols.Add(new Column { Name = "colid", Type = TdsWriter.INTN, Len = 4 });
            // tds_collation_100 and collation_name are null for every column, where SQL Server
            // reports each column's collation.
            foreach (var n in new[] { "name", "tds_collation_100", "collation_name" }) rs.Cols.Add(new Column { Name = n, Type = TdsWriter.NVARCHAR });
            for (int c = 0; c < t.Cols.Count; c++) rs.Rows.Add(new object[] { c + 1, t.Cols[c].Name, null, null });
            w.Result(rs, true);
            w.Done(done, 0x11, 0xC1, rs.Rows.Count);
            return;
        }
        // Any other procedure, system procedures included, fails here with 2812.
        throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
    }

    /// <summary>A write of a session waits (lock held, released while waiting) for another session's transaction to end.</summary>
    void WaitForWriteTurn(Session s)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (txOwner != null && txOwner != s)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !Monitor.Wait(Lock, left))
            {
                if (txOwner != null && txOwner != s) Console.Error.WriteLine("stand-in: session " + s.Spid + " writes inside the open transaction of session " + txOwner.Spid + " (waited 10 s)");
                return;
            }
        }
    }

    void Run(Session s, string sql, TdsWriter w, byte done, string kind, List<Node> st)
    {
        if (kind is "INSERT" or "UPDATE" or "DELETE" or "CREATE") WaitForWriteTurn(s);
        if (Log) Console.Error.WriteLine("   -> " + sql);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Through ToSqlite, decimals become doubles and lose digits past double precision,
        // DateTime and DateTimeOffset keep only milliseconds and drop the offset, and a TimeSpan
        // drops whole days.
        foreach (var p in s.Params.Values) cmd.Parameters.AddWithValue(p.SqlName, ToSqlite(p.Value));
        using var r = cmd.ExecuteReader();
        if (r.FieldCount > 0)
        {
            var rows = new List<object[]>();
            if (!s.FmtOnly)
                while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); rows.Add(v); }
            var rs = Describe(sql, r, rows);
            w.Result(rs, !s.FmtOnly);
            w.Done(done, (ushort)(s.NoCount ? 0x01 : 0x11), 0xC1, rs.Rows.Count);
            return;
        }
        r.Close();
        int n = Math.Max(0, r.RecordsAffected);
        ushort cur = kind switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        if (kind == "INSERT" && n > 0)
        {
            int i = 1; while (i < st.Count && (st[i].Is("INTO") || st[i].Is("dbo") || (st[i].IsName && i + 1 < st.Count && st[i + 1].K == TK.Dot) || st[i].K == TK.Dot)) i++;
            if (i < st.Count && st[i].IsName && tables.TryGetValue(st[i].T, out var t) && t.Identity != null)
                s.ScopeIdentity = raw.sqlite3_last_insert_rowid(conn.Handle);
        }
        if (cur != 0) w.Done(done, (ushort)(s.NoCount ? 0x01 : 0x11), cur, n);
        else w.Done(done, 0x01, 0, 0);
    }

    /// <summary>Column types: from the declared type when the column comes straight from a table, else from the values.</summary>
    ResultSet Describe(string sql, SqliteDataReader r, List<object[]> rows)
    {
        var rs = new ResultSet { Rows = rows };
        var decl = new string[r.FieldCount]; var origin = new (string T, string C)[r.FieldCount];
        if (raw.sqlite3_prepare_v2(conn.Handle, sql, out sqlite3_stmt stmt) == raw.SQLITE_OK)
            using (stmt)
                for (int i = 0; i < r.FieldCount && i < raw.sqlite3_column_count(stmt); i++)
                {
                    decl[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                    origin[i] = (raw.sqlite3_column_table_name(stmt, i).utf8_to_string(), raw.sqlite3_column_origin_name(stmt, i).utf8_to_string());
                }
        for (int i = 0; i < r.FieldCount; i++)
        {
            string name = r.GetName(i);
            var c = decl[i] != null ? FromDecl(decl[i]) : FromValues(rows, i);
            // A name that isn't a plain identifier, such as an alias with a space in it, is sent
            // empty, where SQL Server sends the alias as written.
            c.Name = System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\p{L}_#@$][\p{L}\p{N}_#@$]*$") ? name : "";
            if (origin[i].T != null && tables.TryGetValue(origin[i].T, out var t))
            {
                c.Identity = string.Equals(t.Identity, origin[i].C, StringComparison.OrdinalIgnoreCase);
            }
            for (int j = 0; j < rows.Count; j++) rows[j][i] = Convert(rows[j][i], c);
            // An integer expression is int unless one of its values is outside int's range; then
            // the whole column becomes bigint.
            if (c.Type == TdsWriter.INTN && c.Len == 4 && rows.Any(x => x[i] is long)) c.Len = 8;
            rs.Cols.Add(c);
        }
        return rs;
    }

    static Column FromDecl(string d)
    {
        string u = d.ToUpperInvariant().Trim(); int p = u.IndexOf('(');
        string b = (p < 0 ? u : u[..p]).Trim();
        var args = p < 0 ? Array.Empty<int>() : u[(p + 1)..].TrimEnd(')').Split(',').Select(x => int.TryParse(x.Trim(), out int v) ? v : 0).ToArray();
        switch (b)
        {
            case "INT": case "INTEGER": return new Column { Type = TdsWriter.INTN, Len = 4 };
            case "BIGINT": return new Column { Type = TdsWriter.INTN, Len = 8 };
            case "SMALLINT": return new Column { Type = TdsWriter.INTN, Len = 2 };
            case "TINYINT": return new Column { Type = TdsWriter.INTN, Len = 1 };
            case "BIT": case "BOOLEAN": return new Column { Type = TdsWriter.BITN, Len = 1 };
            // date, datetime2 and smalldatetime columns are all described as datetime.
            case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATE": return new Column { Type = TdsWriter.DATETIMN, Len = 8 };
            // Precision is always 38 and only the scale is taken from the declaration:
            // DECIMAL(10,2) is described as precision 38, scale 2.
            case "DECIMAL": case "NUMERIC": return new Column { Type = TdsWriter.DECIMALN, Len = 17, Prec = 38, Scale = (byte)(args.Length > 1 ? args[1] : 0) };
            // money and smallmoney are described as decimal with scale 4, not as money.
            case "MONEY": case "SMALLMONEY": return new Column { Type = TdsWriter.DECIMALN, Len = 17, Prec = 38, Scale = 4 };
            case "FLOAT": case "REAL": case "DOUBLE": return new Column { Type = TdsWriter.FLTN, Len = 8 };
            case "VARBINARY": case "BINARY": case "IMAGE": case "BLOB": case "TIMESTAMP": case "ROWVERSION": return new Column { Type = TdsWriter.BIGVARBIN };
            // Everything else, uniqueidentifier, varchar and xml included, is described as
            // nvarchar, so a uniqueidentifier column reads back as a string, not a Guid.
            default: return new Column { Type = TdsWriter.NVARCHAR };
        }
    }

    static readonly System.Text.RegularExpressions.Regex IsoDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

    static Column FromValues(List<object[]> rows, int i)
    {
        bool anyText = false, anyReal = false, anyInt = false, anyBlob = false, allDates = true;
        foreach (var row in rows)
            switch (row[i])
            {
                case string str: anyText = true; allDates &= IsoDate.IsMatch(str); break;
                case double: anyReal = true; break;
                case long: anyInt = true; break;
                case byte[]: anyBlob = true; break;
            }
        // Expression columns are typed by their values: text that all looks like 'yyyy-MM-dd
        // HH:mm:ss.fff' becomes datetime, and a column of only NULLs or with no rows is nvarchar.
        if (anyText) return allDates && !anyReal && !anyInt && !anyBlob ? new Column { Type = TdsWriter.DATETIMN, Len = 8 } : new Column { Type = TdsWriter.NVARCHAR };
        if (anyBlob) return new Column { Type = TdsWriter.BIGVARBIN };
        if (anyReal) return new Column { Type = TdsWriter.FLTN, Len = 8 };
        if (anyInt) return new Column { Type = TdsWriter.INTN, Len = 4 };
        return new Column { Type = TdsWriter.NVARCHAR };
    }

    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyyMMdd" };

    /// <summary>A SQLite value as the .NET value that the TDS writer sends for column c.</summary>
    static object Convert(object v, Column c)
    {
        if (v == null || v is DBNull) return null;
        var ci = CultureInfo.InvariantCulture;
        try
        {
            switch (c.Type)
            {
                case TdsWriter.INTN:
                    {
                        long l = v is long x ? x : v is double d ? (long)d : v is string str ? long.Parse(str.Trim(), ci) : throw new FormatException();
                        if (c.Len == 8) return l;
                        if (c.Len == 4 && l >= int.MinValue && l <= int.MaxValue) return (int)l;
                        if (c.Len == 2 && l >= short.MinValue && l <= short.MaxValue) return (short)l;
                        if (c.Len == 1 && l >= 0 && l <= 255) return (byte)l;
                        return l;
                    }
                case TdsWriter.BITN:
                    return v is long b ? b != 0 : v is double db ? db != 0 : v is string sb ? (sb.Trim() == "1" || sb.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) : throw new FormatException();
                case TdsWriter.DECIMALN:
                    {
                        decimal m = v is long l ? l : v is double d ? (decimal)d : decimal.Parse((string)v, NumberStyles.Float, ci);
                        return Math.Round(m, c.Scale, MidpointRounding.AwayFromZero);
                    }
                case TdsWriter.FLTN: return v is long l2 ? (double)l2 : v is double d2 ? d2 : double.Parse((string)v, ci);
                case TdsWriter.DATETIMN:
                    if (v is string ds)
                    {
                        if (DateTime.TryParseExact(ds.Trim(), DateFormats, ci, DateTimeStyles.None, out var dt)) return dt;
                        return DateTime.Parse(ds, ci);
                    }
                    return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, ci));
                case TdsWriter.BIGVARBIN: return v is byte[] ? v : Encoding.UTF8.GetBytes(System.Convert.ToString(v, ci));
                default:
                    return v is string ? v : v is double dd ? dd.ToString("R", ci) : v is byte[] bb ? Encoding.UTF8.GetString(bb) : System.Convert.ToString(v, ci);
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to the column type of '" + c.Name + "'.");
        }
    }

    /// <summary>A parameter or bulk value as stored in SQLite: datetimes as 'yyyy-MM-dd HH:mm:ss.fff' text, bits as 0/1.</summary>
    public static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture),
        decimal m => (double)m,
        Guid g => g.ToString().ToUpperInvariant(),
        int or short or byte => System.Convert.ToInt64(v, CultureInfo.InvariantCulture),
        float f => (double)f,
        _ => v
    };

    // ------------------------------------------------------------------ transactions
    public void Begin(Session s, TdsWriter w)
    {
        lock (Lock)
        {
            if (s.TranCount > 0) { s.TranCount++; return; }
            var until = DateTime.UtcNow.AddSeconds(20);
            while (txOwner != null && txOwner != s)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(Lock, left))
                    throw new SqlError(1222, "Lock request time out period exceeded: another connection to the stand-in holds a transaction.");
            }
            Exec("BEGIN");
            txOwner = s; s.TranCount = 1; s.TranId = ++tranSeq;
            w.EnvChange(8, BitConverter.GetBytes(s.TranId), Array.Empty<byte>());
        }
    }

    public void Commit(Session s, TdsWriter w)
    {
        lock (Lock)
        {
            if (s.TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--s.TranCount > 0) return;
            if (raw.sqlite3_get_autocommit(conn.Handle) != 0) { End(s, w, 10); throw new SqlError(3902, "The transaction had already been rolled back."); }
            Exec("COMMIT");
            End(s, w, 9);
        }
    }

    public void Rollback(Session s, TdsWriter w)
    {
        lock (Lock)
        {
            if (s.TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (raw.sqlite3_get_autocommit(conn.Handle) == 0) Exec("ROLLBACK");
            End(s, w, 10);
        }
    }

    void End(Session s, TdsWriter w, byte type)
    {
        s.TranCount = 0; txOwner = null; Monitor.PulseAll(Lock);
        w?.EnvChange(type, Array.Empty<byte>(), BitConverter.GetBytes(s.TranId));
    }

    /// <summary>A transaction manager request, with its final DONE.</summary>
    public void Transaction(Session s, int request, TdsWriter w)
    {
        try
        {
            if (request == 5) Begin(s, w); else if (request == 7) Commit(s, w); else if (request == 8) Rollback(s, w);
            else throw new SqlError(50000, "Transaction manager request " + request + " is not supported by the stand-in.");
        }
        catch (SqlError e) { w.Error(e.Number, e.Message); w.Done(TdsWriter.DONE, 0x02, 0, 0); return; }
        catch (SqliteException e) { var (n, m) = MapError(e); w.Error(n, m); w.Done(TdsWriter.DONE, 0x02, 0, 0); return; }
        w.Done(TdsWriter.DONE, 0, 0, 0);
    }

    /// <summary>Connection closed or reset: an open transaction is rolled back.</summary>
    public void Reset(Session s, bool keepTransaction)
    {
        lock (Lock)
        {
            if (!keepTransaction && s.TranCount > 0 && txOwner == s)
            {
                if (raw.sqlite3_get_autocommit(conn.Handle) == 0) Exec("ROLLBACK");
                End(s, null, 10);
            }
            s.NoCount = false; s.FmtOnly = false; s.BulkTable = null;
        }
    }

    // ------------------------------------------------------------------ bulk load (SqlBulkCopy)
    public void BulkInsert(Session s, List<string> cols, List<object[]> rows, TdsWriter w)
    {
        lock (Lock)
        {
            string table = s.BulkTable; s.BulkTable = null;
            if (table == null) { w.Error(4804, "Bulk load data received without an INSERT BULK statement."); w.Done(TdsWriter.DONE, 2, 0, 0); return; }
            if (Log) Console.Error.WriteLine("[" + s.Spid + "] BULK " + table + " (" + string.Join(",", cols) + ") " + rows.Count + " rows");
            try
            {
                WaitForWriteTurn(s);
                Exec("SAVEPOINT bulkload");
                try
                {
                    foreach (var row in rows)
                    {
                        var use = Enumerable.Range(0, cols.Count).Where(i => s.BulkKeepNulls || row[i] != null).ToList();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = use.Count == 0 ? "INSERT INTO \"" + table + "\" DEFAULT VALUES"
                            : "INSERT INTO \"" + table + "\" (" + string.Join(",", use.Select(i => "\"" + cols[i] + "\"")) + ") VALUES (" + string.Join(",", use.Select(i => "@b" + i)) + ")";
                        foreach (int i in use) cmd.Parameters.AddWithValue("@b" + i, ToSqlite(row[i]));
                        cmd.ExecuteNonQuery();
                    }
                    Exec("RELEASE bulkload");
                }
                catch { Exec("ROLLBACK TO bulkload"); Exec("RELEASE bulkload"); throw; }
                w.Done(TdsWriter.DONE, 0x10, 0, rows.Count);
            }
            catch (SqliteException e) { var (n, m) = MapError(e); w.Error(n, m); w.Done(TdsWriter.DONE, 2, 0, 0); }
        }
    }
}
