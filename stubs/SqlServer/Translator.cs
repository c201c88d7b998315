// Stand-in for SQL Server in SYDALOR's tests, not a SQL Server: a small T-SQL tokenizer and the
// translation of the T-SQL that SYDALOR sends (and its schema DDL) into SQLite SQL.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public enum TK { Word, QIdent, Str, Num, Var, Op, Comma, Semi, Dot }

public sealed class Node
{
    public TK K; public string T;            // a token (T: word text, unquoted name, unescaped string, @var, operator)
    public List<Node> Kids;                  // or a parenthesised group
    public bool IsGroup => Kids != null;
    public bool Is(string w) => Kids == null && (K == TK.Word) && string.Equals(T, w, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kids == null && (K == TK.Word || K == TK.QIdent);
    public override string ToString() => IsGroup ? "(" + string.Join(" ", Kids) + ")" : T;
}

public sealed class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string msg) : base(msg) { Number = number; }
}

/// <summary>What the translator needs to know about the session and the schema.</summary>
public interface ITranslationContext
{
    object ScopeIdentity { get; }   // long or null
    int TranCount { get; }
    string ParamName(string name);                 // declared spelling of @name, or null when undeclared
    bool ParamIsString(string name);
    bool? ColumnIsText(string column);             // true: text in every table that has it; false: never text; null: unknown or mixed
}

public static class Tsql
{
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase)
    { "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "PAGLOCK", "TABLOCK", "TABLOCKX",
      "XLOCK", "NOWAIT", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE" };
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "EXEC", "EXECUTE", "CREATE" };
    static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase)
    { "VARCHAR", "NVARCHAR", "CHAR", "NCHAR", "TEXT", "NTEXT", "SYSNAME", "UNIQUEIDENTIFIER", "XML" };
    static readonly HashSet<string> StringFuncs = new(StringComparer.OrdinalIgnoreCase)
    { "SUBSTRING", "SUBSTR", "UPPER", "LOWER", "LTRIM", "RTRIM", "REPLACE", "LEFT", "RIGHT", "CONCAT", "STR", "NEWID" };
    public const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

    // ---------------------------------------------------------------- tokenizer and tree
    public static List<Node> Tokenize(string s)
    {
        var list = new List<Node>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                while (true)
                {
                    if (i >= n) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                list.Add(new Node { K = c == '\'' ? TK.Str : TK.QIdent, T = sb.ToString() });
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i - 1] == 'e' || s[i - 1] == 'E') && (s[i] == '+' || s[i] == '-')) { i++; while (i < n && char.IsDigit(s[i])) i++; }
                list.Add(new Node { K = TK.Num, T = s[st..i] }); continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@' || c == '$')
            {
                int st = i; i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '@' || s[i] == '$')) i++;
                string w = s[st..i];
                list.Add(new Node { K = c == '@' ? TK.Var : TK.Word, T = w }); continue;
            }
            if (c == '(' || c == ')') { list.Add(new Node { K = TK.Op, T = c.ToString() }); i++; continue; }
            if (c == ',') { list.Add(new Node { K = TK.Comma, T = "," }); i++; continue; }
            if (c == ';') { list.Add(new Node { K = TK.Semi, T = ";" }); i++; continue; }
            if (c == '.') { list.Add(new Node { K = TK.Dot, T = "." }); i++; continue; }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or ">=" or "<=" or "||" or "!<" or "!>") { list.Add(new Node { K = TK.Op, T = two }); i += 2; continue; }
            list.Add(new Node { K = TK.Op, T = c.ToString() }); i++;
        }
        return list;
    }

    public static List<Node> Parse(string sql)
    {
        var toks = Tokenize(sql); int pos = 0;
        var root = Group(toks, ref pos, false);
        return StripHints(root);
    }

    static List<Node> Group(List<Node> toks, ref int pos, bool inner)
    {
        var list = new List<Node>();
        while (pos < toks.Count)
        {
            var t = toks[pos++];
            if (t.K == TK.Op && t.T == "(") { list.Add(new Node { Kids = Group(toks, ref pos, true) }); continue; }
            if (t.K == TK.Op && t.T == ")") { if (inner) return list; throw new SqlError(102, "Incorrect syntax near ')'."); }
            list.Add(t);
        }
        if (inner) throw new SqlError(102, "Incorrect syntax: missing ')'.");
        return list;
    }

    // drop table hints: WITH (NOLOCK), WITH(NOLOCK, ROWLOCK), and the old form "table (nolock)"
    static List<Node> StripHints(List<Node> list)
    {
        var r = new List<Node>();
        for (int i = 0; i < list.Count; i++)
        {
            var nd = list[i];
            if (nd.IsGroup)
            {
                // Hint groups are removed and nothing replaces them, so the locking and isolation
                // they ask of SQL Server have no effect here.
                bool hint = nd.Kids.Count > 0 && nd.Kids.All(k => k.K == TK.Comma || (k.Kids == null && k.K == TK.Word && Hints.Contains(k.T)));
                if (hint && r.Count > 0 && (r[^1].Is("WITH") || r[^1].IsName)) { if (r[^1].Is("WITH")) r.RemoveAt(r.Count - 1); continue; }
                r.Add(new Node { Kids = StripHints(nd.Kids) });
            }
            else r.Add(nd);
        }
        return r;
    }

    // ---------------------------------------------------------------- statements
    /// <summary>Splits a batch into statements: at ';' and where a new statement starts without one.</summary>
    public static List<List<Node>> Split(List<Node> all)
    {
        var res = new List<List<Node>>(); var cur = new List<Node>();
        bool insertHasSource = false, updateHasSet = false;
        for (int i = 0; i < all.Count; i++)
        {
            var nd = all[i];
            if (nd.K == TK.Semi && !nd.IsGroup) { Flush(); continue; }
            if (cur.Count > 0 && !nd.IsGroup && nd.K == TK.Word && Starters.Contains(nd.T))
            {
                string kind = cur[0].T.ToUpperInvariant();
                bool split = true;
                string w = nd.T.ToUpperInvariant();
                if (w == "SELECT" && kind == "INSERT" && !insertHasSource) { split = false; insertHasSource = true; }
                else if (w == "SET" && kind == "UPDATE" && !updateHasSet) { split = false; updateHasSet = true; }
                if (split) Flush();
            }
            if (nd.Is("VALUES") && cur.Count > 0 && cur[0].Is("INSERT")) insertHasSource = true;
            cur.Add(nd);
        }
        Flush();
        return res;
        void Flush()
        {
            if (cur.Count > 0) res.Add(cur);
            cur = new List<Node>(); insertHasSource = false; updateHasSet = false;
        }
    }

    // ---------------------------------------------------------------- DML / expressions
    public static string Translate(List<Node> stmt, ITranslationContext ctx)
    {
        var sb = new StringBuilder();
        Emit(stmt, ctx, sb);
        return sb.ToString();
    }

    static void Emit(List<Node> list, ITranslationContext ctx, StringBuilder sb)
    {
        list = new List<Node>(list);
        // TOP n (or TOP (n)) right after SELECT [DISTINCT|ALL] becomes LIMIT n at the end of this level
        string limit = null;
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i].Is("SELECT")) continue;
            int j = i + 1;
            if (j < list.Count && (list[j].Is("DISTINCT") || list[j].Is("ALL"))) j++;
            if (j + 1 < list.Count && list[j].Is("TOP"))
            {
                var a = list[j + 1];
                string n = a.IsGroup && a.Kids.Count == 1 ? Scalar(a.Kids[0], ctx) : a.K == TK.Num ? a.T : null;
                if (n == null) throw new SqlError(102, "Incorrect syntax near 'TOP'.");
                list.RemoveRange(j, 2); limit = n;
            }
        }
        for (int i = 0; i < list.Count; i++)
        {
            var nd = list[i];
            Node next = i + 1 < list.Count ? list[i + 1] : null;
            if (nd.IsGroup) { Sp(sb); sb.Append('('); Emit(nd.Kids, ctx, sb); sb.Append(')'); continue; }
            switch (nd.K)
            {
                case TK.Str: Sp(sb); sb.Append('\'').Append(nd.T.Replace("'", "''")).Append('\''); continue;
                case TK.QIdent:
                    if (string.Equals(nd.T, "dbo", StringComparison.OrdinalIgnoreCase) && next != null && next.K == TK.Dot) { i++; continue; }
                    Sp(sb); sb.Append('"').Append(nd.T.Replace("\"", "\"\"")).Append('"'); continue;
                case TK.Dot: sb.Append('.'); continue;
                case TK.Var: Sp(sb); sb.Append(Variable(nd.T, ctx)); continue;
                case TK.Op:
                    if (nd.T == "+" && IsConcat(list, i, ctx)) { Sp(sb); sb.Append("||"); continue; }
                    Sp(sb); sb.Append(nd.T); continue;
                case TK.Comma: sb.Append(','); continue;
                case TK.Num: Sp(sb); sb.Append(nd.T); continue;
            }
            // words
            string u = nd.T.ToUpperInvariant();
            if (u == "DBO" && next != null && next.K == TK.Dot) { i++; continue; }
            if (next != null && next.IsGroup && Function(u, next, list, ref i, ctx, sb)) continue;
            Sp(sb); sb.Append(nd.T);
        }
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
    }

    static void Sp(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] != '(' && sb[^1] != '.' && sb[^1] != ' ') sb.Append(' ');
    }

    static string Sub(List<Node> nodes, ITranslationContext ctx) { var sb = new StringBuilder(); Emit(nodes, ctx, sb); return sb.ToString(); }
    static string Scalar(Node nd, ITranslationContext ctx) => Sub(new List<Node> { nd }, ctx).Trim();

    static List<List<Node>> Args(List<Node> kids)
    {
        var r = new List<List<Node>> { new() };
        foreach (var k in kids) { if (k.K == TK.Comma && !k.IsGroup) r.Add(new()); else r[^1].Add(k); }
        return r;
    }

    static string Variable(string v, ITranslationContext ctx)
    {
        if (v.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase)) return ctx.TranCount.ToString(CultureInfo.InvariantCulture);
        // @@TRANCOUNT is the only @@ name handled here; any other, such as @@ROWCOUNT or
        // @@IDENTITY, goes to ParamName and, when that gives null, fails with error 137. SQL
        // Server returns its value.
        return ctx.ParamName(v) ?? throw new SqlError(137, "Must declare the scalar variable \"" + v + "\".");
    }

    static string Lit(object o) => o == null ? "NULL" : Convert.ToString(o, CultureInfo.InvariantCulture);

    // GETDATE() [+|- n]: n is a number of days, as in T-SQL datetime arithmetic
    static string DateExpr(List<Node> list, ref int i, string mod)
    {
        if (i + 2 < list.Count && list[i + 1].K == TK.Op && (list[i + 1].T == "-" || list[i + 1].T == "+") && list[i + 2].K == TK.Num && !list[i + 2].IsGroup
            && !(i + 3 < list.Count && list[i + 3].K == TK.Op && (list[i + 3].T == "*" || list[i + 3].T == "/")))
        {
            mod = (mod == null ? "" : mod + ",") + "'" + list[i + 1].T + list[i + 2].T + " days'";
            i += 2;
        }
        return mod == null ? Now : "strftime('%Y-%m-%d %H:%M:%f','now','localtime'," + mod + ")";
    }

    static bool Function(string u, Node grp, List<Node> list, ref int i, ITranslationContext ctx, StringBuilder sb)
    {
        bool empty = grp.Kids.Count == 0;
        string s;
        switch (u)
        {
            case "GETDATE":
                if (!empty) return false; i++; Sp(sb); sb.Append(DateExpr(list, ref i, null)); return true;
            case "SCOPE_IDENTITY": if (!empty) return false; s = Lit(ctx.ScopeIdentity); break;
            case "CAST":
                {
                    int k = grp.Kids.FindLastIndex(x => x.Is("AS"));
                    if (k < 0) return false;
                    s = Cast(Sub(grp.Kids.GetRange(0, k), ctx), grp.Kids.GetRange(k + 1, grp.Kids.Count - k - 1)); break;
                }
            default: return false;
        }
        i++; Sp(sb); sb.Append(s); return true;
    }

    static string Cast(string expr, List<Node> type)
    {
        string t = type.Count > 0 ? type[0].T.ToUpperInvariant() : "";
        switch (t)
        {
            case "INT": case "INTEGER": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT":
                return "CAST(" + expr + " AS INTEGER)";
            // Only integer target types are translated; CAST to any other type raises error 50000
            // here, though SQL Server performs it.
            default: throw new SqlError(50000, "CAST to " + t + " is not supported by the stand-in.");
        }
    }

    // T-SQL '+' is concatenation when an operand next to it is a string and the other is not a number
    // (string + number is an addition in T-SQL). Operand types: literals, parameters, schema columns, functions.
    static bool IsConcat(List<Node> list, int i, ITranslationContext ctx)
    {
        bool? l = i > 0 ? LeftIsString(list, i - 1, ctx) : null, r = i + 1 < list.Count ? RightIsString(list, i + 1, ctx) : null;
        return (l == true || r == true) && l != false && r != false;
    }

    static bool? LeftIsString(List<Node> list, int j, ITranslationContext ctx)
    {
        var nd = list[j];
        if (nd.IsGroup)
        {
            if (j > 0 && list[j - 1].K == TK.Word && !list[j - 1].IsGroup) return FuncIsString(list[j - 1].T, nd, ctx);
            return ExprIsString(nd.Kids, ctx);
        }
        return TokIsString(nd, ctx);
    }

    static bool? RightIsString(List<Node> list, int j, ITranslationContext ctx)
    {
        var nd = list[j];
        if (nd.IsGroup) return ExprIsString(nd.Kids, ctx);
        if (nd.K == TK.Word && j + 1 < list.Count && list[j + 1].IsGroup) return FuncIsString(nd.T, list[j + 1], ctx);
        while (j + 2 < list.Count && list[j + 1].K == TK.Dot && !list[j + 1].IsGroup) { j += 2; nd = list[j]; }
        return TokIsString(nd, ctx);
    }

    static bool? ExprIsString(List<Node> kids, ITranslationContext ctx) =>
        kids.Count == 0 || kids[0].Is("SELECT") ? null : RightIsString(kids, 0, ctx);

    static bool? TokIsString(Node nd, ITranslationContext ctx) => nd.K switch
    {
        TK.Str => true,
        TK.Num => false,
        TK.Var => nd.T.StartsWith("@@") ? false : ctx.ParamName(nd.T) == null ? null : ctx.ParamIsString(nd.T),
        TK.Word or TK.QIdent => ctx.ColumnIsText(nd.T),
        _ => null
    };

    static bool? FuncIsString(string f, Node grp, ITranslationContext ctx)
    {
        string u = f.ToUpperInvariant();
        if (StringFuncs.Contains(u)) return true;
        if (u is "ISNULL" or "COALESCE" or "IFNULL") return ExprIsString(Args(grp.Kids)[0], ctx);
        if (u == "CAST") { int k = grp.Kids.FindLastIndex(x => x.Is("AS")); return k >= 0 && k + 1 < grp.Kids.Count && TextTypes.Contains(grp.Kids[k + 1].T); }
        if (u == "CONVERT") { var a = Args(grp.Kids); return a[0].Count > 0 && TextTypes.Contains(a[0][0].T); }
        if (u is "LEN" or "DATALENGTH" or "CHARINDEX" or "COUNT" or "YEAR" or "MONTH" or "DAY" or "DATEDIFF" or "ABS" or "ROUND" or "SCOPE_IDENTITY") return false;
        return null;
    }

    // ---------------------------------------------------------------- DDL
    /// <summary>CREATE TABLE in T-SQL to SQLite: the IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT,
    /// (MAX) a large length, text columns COLLATE NOCASE (SQL Server's default collation is case-insensitive).</summary>
    public static string CreateTable(List<Node> stmt, ITranslationContext ctx)
    {
        int g = stmt.FindIndex(x => x.IsGroup);
        if (g < 0) throw new SqlError(102, "Incorrect syntax near CREATE TABLE.");
        string table = stmt.GetRange(2, g - 2).Last(x => x.IsName).T;
        var outDefs = new List<string>();
        foreach (var d in Args(stmt[g].Kids))
        {
            var sb = new StringBuilder("\"" + d[0].T + "\" ");
            // The declared type, seed and increment of an IDENTITY column are dropped and the
            // column always becomes the primary key. Numbering then follows SQLite's
            // AUTOINCREMENT, which starts at 1 in a new table, so an IDENTITY(1000,1) column does
            // not start at 1000 as it would in SQL Server.
            if (d.Any(x => x.Is("IDENTITY"))) { outDefs.Add(sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT").ToString()); continue; }
            int p = 1;
            var typeNodes = new List<Node>();
            while (p < d.Count && d[p].IsName && !d[p].Is("NULL") && !d[p].Is("NOT")) { typeNodes.Add(d[p]); p++; if (d.Count > p && d[p].IsGroup) { typeNodes.Add(d[p]); p++; break; } }
            sb.Append(string.Join(" ", typeNodes.Where(x => !x.IsGroup).Select(x => x.T.ToUpperInvariant())));
            var args = typeNodes.FirstOrDefault(x => x.IsGroup);
            if (args != null)
                sb.Append('(').Append(string.Join(",", args.Kids.Where(x => x.K != TK.Comma).Select(x => x.Is("MAX") ? "2147483647" : x.T))).Append(')');
            if (p < d.Count) sb.Append(' ').Append(Sub(d.GetRange(p, d.Count - p), ctx));
            if (TextTypes.Contains(typeNodes.Count > 0 ? typeNodes[0].T : "")) sb.Append(" COLLATE NOCASE");
            outDefs.Add(sb.ToString());
        }
        return "CREATE TABLE \"" + table + "\" (\n  " + string.Join(",\n  ", outDefs) + "\n)";
    }
}
