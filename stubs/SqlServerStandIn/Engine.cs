// Part of the SQL Server stand-in (see StandInServer.cs): runs the T-SQL that the project sends on
// SQLite, one SQLite file per database. ScriptDom parses it; the statements are rewritten token by
// token into SQLite's dialect, and what SQLite has no statement for (IF, DECLARE, THROW, app locks,
// SELECT INTO a temp table) is carried out here.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using static Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType;

namespace Allevik.SqlServerStandIn;

/// <summary>An error that reaches the client under SQL Server's number.</summary>
public sealed class TsqlError(int number, string message) : Exception(message) { public int Number { get; } = number; }

enum Kind { Int, SmallInt, BigInt, Bit, Decimal, Float, Text, Binary, Guid, DateTime, Date }
sealed record Column(string Name, Kind Kind, int Scale, bool Long);
sealed record ResultSet(Column[] Columns, List<object?[]> Rows);
sealed record Outcome(ResultSet? Set, long Count);
sealed record Tok(TSqlTokenType Type, string Text);

/// <summary>
/// App locks of the whole server, held by a session or by a transaction, exclusive only.
/// </summary>
sealed class AppLocks
{
    readonly Dictionary<string, object> held = new(StringComparer.OrdinalIgnoreCase);
    internal int Acquire(string resource, object owner, int timeout)
    {
        // A negative timeout waits here for at most 30 seconds, whereas SQL Server's -1 waits
        // without limit.
        var until = DateTime.UtcNow.AddMilliseconds(timeout < 0 ? 30000 : timeout);
        lock (held)
            while (true)
            {
                // A grant always returns 0 and keeps no count, whereas SQL Server returns 1 when
                // the lock is granted after waiting and counts repeated requests by the same
                // owner.
                if (!held.TryGetValue(resource, out var o) || o == owner) { held[resource] = owner; return 0; }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return -1;
                Monitor.Wait(held, left);
            }
    }
    internal bool Holds(string resource, object? owner) { lock (held) return owner is not null && held.TryGetValue(resource, out var o) && o == owner; }
    internal void Release(object owner) { lock (held) { foreach (var k in held.Where(p => p.Value == owner).Select(p => p.Key).ToList()) held.Remove(k); Monitor.PulseAll(held); } }
}

sealed class Engine : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const string JsonMark = "\u0001json:";
    readonly SqliteConnection db; readonly AppLocks locks;
    readonly Dictionary<string, object?> vars = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> temps = [];
    readonly HashSet<string> bits = new(StringComparer.OrdinalIgnoreCase); // columns made by CAST(… AS bit)
    object? transaction; long rowCount;

    internal Engine(string path, AppLocks locks)
    {
        this.locks = locks;
        db = new SqliteConnection($"Data Source={path};Pooling=False;Default Timeout=30");
        db.Open();
        db.CreateFunction("SYSUTCDATETIME", () => Canon(DateTime.UtcNow));
        db.CreateFunction("GETDATE", () => Canon(DateTime.Now));
        db.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
        db.CreateFunction("YEAR", (object? d) => Nil(d) ? null : (object)Date(d!).Year);
        db.CreateFunction("MONTH", (object? d) => Nil(d) ? null : (object)Date(d!).Month);
        db.CreateFunction("DATEADD", (string part, long n, object? d) => Nil(d) ? null : Canon(part.ToLowerInvariant() switch
            { "year" => Date(d!).AddYears((int)n), "month" => Date(d!).AddMonths((int)n), "day" => Date(d!).AddDays(n), "hour" => Date(d!).AddHours(n), "minute" => Date(d!).AddMinutes(n), _ => Date(d!).AddSeconds(n) }));
        // Hour, minute and second differences truncate the elapsed time, whereas SQL Server counts
        // boundaries crossed: from 10:59 to 11:01 this gives 0 hours and SQL Server gives 1.
        // DATEADD above treats any unlisted part, such as week, as seconds.
        db.CreateFunction("DATEDIFF", (string part, object? a, object? b) => Nil(a) || Nil(b) ? null : (object)(part.ToLowerInvariant() switch
            { "day" => (long)(Date(b!).Date - Date(a!).Date).TotalDays, "hour" => (long)(Date(b!) - Date(a!)).TotalHours, "minute" => (long)(Date(b!) - Date(a!)).TotalMinutes, _ => (long)(Date(b!) - Date(a!)).TotalSeconds }));
        // SQL Server's default collation ignores case.
        db.CreateFunction("CHARINDEX", (object? find, object? text) => Nil(find) || Nil(text) ? null : (object)(long)(Text(text!).IndexOf(Text(find!), StringComparison.OrdinalIgnoreCase) + 1));
        db.CreateFunction("CONCAT", (object?[] args) => string.Concat(args.Select(a => Nil(a) ? "" : Text(a!))));
        // Returns its argument with a marker in front, which JSON_MODIFY strips to insert parsed
        // JSON, whereas SQL Server returns the JSON text itself.
        db.CreateFunction("JSON_QUERY", (object? s) => Nil(s) ? null : JsonMark + s);
        db.CreateFunction("JSON_MODIFY", (object? json, string path, object? value) => JsonModify(json, path, value));
        // Only the type and value are used, so a CONVERT style argument such as a date format code
        // is ignored, unlike SQL Server.
        db.CreateFunction("tsql_convert", (object?[] a) => Convert((string)a[0]!, a[1], false));
        db.CreateFunction("tsql_try_convert", (object?[] a) => Convert((string)a[0]!, a[1], true));
        db.CreateFunction("tsql_cast", (object? v, string type) => Convert(type, v, false));
        // Decimals are kept as REAL: sums and arithmetic come back to 15 significant digits, so that
        // they compare and print as SQL Server's exact decimal results.
        db.CreateFunction("tsql_num", (object? v) => v is double d && Math.Abs(d) < 1e15 ? (double)(decimal)d : v);
        db.CreateFunction("APPLOCK_MODE", (string principal, string resource, string owner) => locks.Holds(resource, Is(owner, "Session") ? this : transaction) ? "Exclusive" : "NoLock");
    }

    public void Dispose() { locks.Release(this); if (transaction is not null) locks.Release(transaction); db.Dispose(); }

    /// <summary>
    /// Runs a batch, or with procedure the statement of sp_executesql, whose temp tables end with it.
    /// Statements before an error keep their outcomes; the error ends the batch.
    /// </summary>
    internal List<Outcome> Run(string sql, IReadOnlyDictionary<string, object?> parameters, bool procedure, out TsqlError? error)
    {
        List<Outcome> outcomes = []; error = null; vars.Clear(); bits.Clear();
        foreach (var p in parameters) vars[p.Key] = ToSqlite(p.Value);
        try
        {
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0) throw new TsqlError(102, $"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
            // Any error ends the batch here, whereas in SQL Server statement-level errors such as
            // 2627 or 515 end only that statement unless XACT_ABORT is on.
            foreach (var statement in script.Batches.SelectMany(b => b.Statements)) Execute(statement, outcomes);
        }
        catch (TsqlError e) { error = e; }
        catch (SqliteException e) { error = Map(e); }
        finally { if (procedure) { foreach (var t in temps) Exec($"DROP TABLE IF EXISTS temp.[{t}]"); temps.Clear(); } }
        return outcomes;
    }

    void Execute(TSqlStatement statement, List<Outcome> outcomes)
    {
        switch (statement)
        {
            case IfStatement s:
                if (System.Convert.ToInt64(Scalar("SELECT CASE WHEN " + Sql(s.Predicate) + " THEN 1 ELSE 0 END")) == 1) Execute(s.ThenStatement, outcomes);
                else if (s.ElseStatement is not null) Execute(s.ElseStatement, outcomes);
                break;
            case BeginEndBlockStatement b: foreach (var x in b.StatementList.Statements) Execute(x, outcomes); break;
            case DeclareVariableStatement d: foreach (var v in d.Declarations) vars[v.VariableName.Value] = v.Value is null ? null : Scalar("SELECT " + Sql(v.Value)); break;
            case ThrowStatement t: throw new TsqlError(System.Convert.ToInt32(Scalar("SELECT " + Sql(t.ErrorNumber))), System.Convert.ToString(Scalar("SELECT " + Sql(t.Message)), Inv) ?? "");
            case ExecuteStatement e: AppLock(e.ExecuteSpecification); break;
            case SelectStatement { Into: not null } s: outcomes.Add(SelectInto(s)); break;
            default: outcomes.Add(Query(Sql(statement, statement is CreateTableStatement))); break;
        }
    }

    /// <summary>
    /// sys.sp_getapplock: 0 when granted, -1 when another owner keeps it past the timeout.
    /// </summary>
    void AppLock(ExecuteSpecification spec)
    {
        var entity = spec.ExecutableEntity as ExecutableProcedureReference;
        var name = entity?.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        if (!Is(name, "sp_getapplock")) throw new TsqlError(2812, $"Could not find stored procedure '{name}'.");
        var args = entity!.Parameters.ToDictionary(p => p.Variable.Name, p => Scalar("SELECT " + Sql(p.ParameterValue)), StringComparer.OrdinalIgnoreCase);
        var owner = Is(args.GetValueOrDefault("@LockOwner") as string, "Session") ? this : transaction;
        // @LockMode is never read, so every lock is exclusive and two shared requests block each
        // other, unlike SQL Server.
        var result = owner is null ? -999 : locks.Acquire((string)args["@Resource"]!, owner, System.Convert.ToInt32(args.GetValueOrDefault("@LockTimeout") ?? -1L));
        if (spec.Variable is not null) vars[spec.Variable.Name] = (long)result;
    }

    /// <summary>
    /// SELECT … INTO #t: the temp table keeps the declared types of the columns it is made from.
    /// </summary>
    Outcome SelectInto(SelectStatement s)
    {
        var name = s.Into.BaseIdentifier.Value;
        var tokens = Tokens(s);
        var at = tokens.FindIndex(t => Is(t.Text, "INTO"));
        tokens.RemoveRange(at, tokens.FindIndex(at, t => t.Text.StartsWith('#')) - at + 1);
        using var command = Command(Translate(tokens, false));
        using var reader = command.ExecuteReader();
        var (names, types, rows) = Read(reader);
        reader.Close();
        Exec($"CREATE TEMP TABLE [{name}]({string.Join(',', names.Select((n, i) => $"[{n}] {types[i]}"))})");
        temps.Add(name);
        using var insert = Command($"INSERT INTO temp.[{name}] VALUES({string.Join(',', names.Select((_, i) => "@p" + i))})");
        foreach (var row in rows) { insert.Parameters.Clear(); for (var i = 0; i < row.Length; i++) insert.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value); insert.ExecuteNonQuery(); }
        return new(null, rowCount = rows.Count);
    }

    Outcome Query(string sql)
    {
        using var command = Command(sql);
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0) return new(null, rowCount = Math.Max(reader.RecordsAffected, 0));
        var (names, types, raw) = Read(reader);
        var columns = names.Select((n, i) => Describe(n, types[i], raw.Select(r => r[i]).Where(v => v is not null).ToList(), bits.Contains(n))).ToArray();
        rowCount = raw.Count;
        return new(new(columns, raw.Select(r => r.Select((v, i) => v is null ? null : Clr(columns[i], v)).ToArray()).ToList()), raw.Count);
    }

    static (string[] Names, string[] Types, List<object?[]> Rows) Read(SqliteDataReader reader)
    {
        var n = reader.FieldCount;
        var names = Enumerable.Range(0, n).Select(reader.GetName).ToArray();
        // Without a declared type SQLite names the type of the first row's value.
        var types = Enumerable.Range(0, n).Select(i => reader.HasRows ? reader.GetDataTypeName(i) : "").ToArray();
        List<object?[]> rows = [];
        while (reader.Read()) { var row = new object?[n]; for (var i = 0; i < n; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(row); }
        return (names, types, rows);
    }

    static Column Describe(string name, string type, List<object?> values, bool bit)
    {
        Kind? kind = type.Trim().ToLowerInvariant() switch
        {
            "bit" => Kind.Bit, "int" => Kind.Int, "smallint" or "tinyint" => Kind.SmallInt, "bigint" => Kind.BigInt,
            "decimal" or "numeric" or "money" => Kind.Decimal, "float" or "real" => Kind.Float,
            "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" => Kind.Text, "varbinary" or "binary" or "image" or "blob" => Kind.Binary,
            "uniqueidentifier" => Kind.Guid, "datetime2" or "datetime" or "smalldatetime" => Kind.DateTime, "date" => Kind.Date, _ => null
        };
        // An expression has no declared type: its values decide (the project's arithmetic is over decimals).
        kind ??= bit ? Kind.Bit : values.Count == 0 ? Kind.Text : values.All(v => v is long) ? (values.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? Kind.Int : Kind.BigInt)
            : values.All(v => v is long or double) ? Kind.Decimal : values.All(v => v is byte[]) ? Kind.Binary : Kind.Text;
        var scale = kind == Kind.Decimal ? values.Select(v => (int)System.Convert.ToDecimal(v, Inv).Scale).DefaultIfEmpty(0).Max() : 0;
        var isLong = kind == Kind.Text ? values.Any(v => Text(v!).Length > 4000) : kind == Kind.Binary && values.Any(v => ((byte[])v!).Length > 8000);
        return new(name, kind.Value, Math.Min(scale, 10), isLong);
    }

    static object Clr(Column c, object v) => c.Kind switch
    {
        Kind.Int => System.Convert.ToInt32(v, Inv), Kind.SmallInt => System.Convert.ToInt16(v, Inv), Kind.BigInt => System.Convert.ToInt64(v, Inv),
        Kind.Bit => System.Convert.ToDouble(v, Inv) != 0, Kind.Decimal => Math.Round(System.Convert.ToDecimal(v, Inv), c.Scale), Kind.Float => System.Convert.ToDouble(v, Inv),
        Kind.Binary => v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Text(v)), Kind.Guid => Guid.Parse(Text(v)),
        Kind.DateTime => Date(v), Kind.Date => Date(v).Date, _ => Text(v)
    };

    /// <summary>
    /// BEGIN IMMEDIATE takes SQLite's write lock for the whole file at once, so concurrent writing
    /// transactions run one after another instead of locking rows as SQL Server does.
    /// </summary>
    internal void Begin() { Exec("BEGIN IMMEDIATE"); transaction = new object(); }
    internal void End(bool commit)
    {
        if (transaction is null) return;
        try { Exec(commit ? "COMMIT" : "ROLLBACK"); } catch (SqliteException) when (!commit) { }
        locks.Release(transaction); transaction = null;
    }
    /// <summary>
    /// A pooled connection's reset: the transaction, temp tables and session locks go.
    /// </summary>
    internal void Reset()
    {
        End(false); locks.Release(this); temps.Clear();
        List<object?[]> rows;
        using (var command = Command("SELECT name FROM temp.sqlite_master WHERE type='table'")) using (var reader = command.ExecuteReader()) rows = Read(reader).Rows;
        foreach (var row in rows) Exec($"DROP TABLE temp.[{row[0]}]");
    }

    internal void Exec(string sql) { using var command = Command(sql); command.ExecuteNonQuery(); }
    object? Scalar(string sql) { using var command = Command(sql); var v = command.ExecuteScalar(); return v is DBNull ? null : v; }
    SqliteCommand Command(string sql)
    {
        var command = db.CreateCommand(); command.CommandText = sql;
        foreach (var v in vars) command.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value);
        return command;
    }

    static TsqlError Map(SqliteException e)
    {
        var m = e.Message; string After(string s) => m[(m.IndexOf(s, StringComparison.Ordinal) + s.Length)..].Trim().TrimEnd('\'', '.');
        if (m.Contains("no such table:")) return new(208, $"Invalid object name '{After("no such table:")}'.");
        if (m.Contains("no such column:")) return new(207, $"Invalid column name '{After("no such column:")}'.");
        if (m.Contains("has no column named")) return new(207, $"Invalid column name '{After("has no column named")}'.");
        if (m.Contains("NOT NULL constraint")) return new(515, m);
        // Every other SQLite constraint failure, including foreign key and check failures, is
        // reported as 2627, whereas SQL Server gives 547 for those.
        if (e.SqliteErrorCode == 19) return new(2627, m);
        if (e.SqliteErrorCode is 5 or 6) return new(1222, "Lock request time out period exceeded.");
        if (m.Contains("Conversion failed")) return new(245, m);
        return new(m.Contains("syntax error") ? 102 : 50000, m);
    }

    // ---- translation ----
    static List<Tok> Tokens(TSqlFragment f)
    {
        List<Tok> tokens = []; var arithmetic = new Arithmetic(); f.Accept(arithmetic);
        for (var i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
        {
            foreach (var _ in arithmetic.Found.Where(x => x.FirstTokenIndex == i)) tokens.AddRange([new(TSqlTokenType.Identifier, "tsql_num"), new(LeftParenthesis, "(")]);
            var t = f.ScriptTokenStream[i];
            if (t.TokenType is not (WhiteSpace or SingleLineComment or MultilineComment)) tokens.Add(new(t.TokenType, t.Text));
            foreach (var _ in arithmetic.Found.Where(x => x.LastTokenIndex == i)) tokens.Add(new(RightParenthesis, ")"));
        }
        if (tokens.Count > 0 && tokens[^1].Text == ";") tokens.RemoveAt(tokens.Count - 1);
        return tokens;
    }
    string Sql(TSqlFragment f, bool create = false) => Translate(Tokens(f), create);
    /// <summary>
    /// The arithmetic of a statement that tsql_num wraps: SUMs, and operations with no text literal.
    /// </summary>
    sealed class Arithmetic : TSqlFragmentVisitor
    {
        internal readonly List<TSqlFragment> Found = [];
        public override void Visit(BinaryExpression node) { if (!node.ScriptTokenStream.Skip(node.FirstTokenIndex).Take(node.LastTokenIndex - node.FirstTokenIndex + 1).Any(x => x.TokenType is AsciiStringLiteral or UnicodeStringLiteral)) Found.Add(node); }
        public override void Visit(FunctionCall node) { if (Is(node.FunctionName.Value, "SUM")) Found.Add(node); }
    }

    string Translate(List<Tok> t, bool create)
    {
        OuterApply(t);
        for (var i = 0; i < t.Count; i++)
        {
            var k = t[i]; Tok? next = i + 1 < t.Count ? t[i + 1] : null;
            if (Is(k.Text, "dbo") && next?.Text == ".") { t.RemoveRange(i--, 2); continue; }
            // + becomes || only beside a string literal, so two text columns joined with + are
            // added as numbers rather than concatenated. WITH (HOLDLOCK/UPDLOCK/ROWLOCK/NOLOCK)
            // table hints are dropped and take no locks.
            if (k.Type == UnicodeStringLiteral) t[i] = new(AsciiStringLiteral, k.Text[1..]);
            else if (k.Type == TSqlTokenType.HexLiteral) t[i] = k with { Text = $"X'{k.Text[2..]}'" };
            else if (k.Text.StartsWith('#')) t[i] = k with { Text = $"[{k.Text}]" };
            else if (k.Text == "+" && (Literal(t, i - 1) || Literal(t, i + 1))) t[i] = k with { Text = "||" };
            else if (Is(k.Text, "WITH") && next?.Text == "(" && t[i + 2].Text.ToUpperInvariant() is "HOLDLOCK" or "UPDLOCK" or "ROWLOCK" or "NOLOCK") { t.RemoveRange(i, Close(t, i + 1) - i + 1); i--; }
            else if (Is(k.Text, "INSERT") && !Is(next?.Text, "INTO")) t.Insert(i + 1, new(Into, "INTO"));
            else if (Is(k.Text, "@@ROWCOUNT")) t[i] = new(Integer, rowCount.ToString(Inv));
            else if (Is(k.Text, "ISNULL")) t[i] = k with { Text = "ifnull" };
            else if (Is(k.Text, "SCOPE_IDENTITY")) t[i] = k with { Text = "last_insert_rowid" };
            else if (Is(k.Text, "OPENJSON")) t[i] = k with { Text = "json_each" };
            else if (Is(k.Text, "DATEADD") || Is(k.Text, "DATEDIFF")) t[i + 2] = new(AsciiStringLiteral, $"'{t[i + 2].Text}'");
            else if ((Is(k.Text, "CONVERT") || Is(k.Text, "TRY_CONVERT")) && next?.Text == "(")
            {
                var comma = t.FindIndex(i + 2, x => x.Text == ",");
                var type = string.Concat(t.GetRange(i + 2, comma - i - 2).Select(x => x.Text));
                t.RemoveRange(i + 2, comma - i - 2); t.Insert(i + 2, new(AsciiStringLiteral, $"'{type}'"));
                t[i] = k with { Text = Is(k.Text, "CONVERT") ? "tsql_convert" : "tsql_try_convert" };
                if (TextType(type)) t.InsertRange(Close(t, i + 1) + 1, NoCase);
            }
            else if ((Is(k.Text, "LTRIM") || Is(k.Text, "RTRIM")) && next?.Text == "(") t.InsertRange(Close(t, i + 1) + 1, NoCase);
            else if (Is(k.Text, "CAST") && next?.Text == "(")
            {
                var close = Close(t, i + 1); var depth = 0; var at = i + 2;
                for (; at < close; at++) { if (t[at].Text == "(") depth++; else if (t[at].Text == ")") depth--; else if (depth == 0 && Is(t[at].Text, "AS")) break; }
                var type = string.Concat(t.GetRange(at + 1, close - at - 1).Select(x => x.Text));
                t.RemoveRange(at, close - at); t.InsertRange(at, [new(Comma, ","), new(AsciiStringLiteral, $"'{type}'")]);
                t[i] = k with { Text = "tsql_cast" };
                var alias = Is(type, "bit") ? t.FindIndex(i, x => x.Text == "'bit'") + 2 : 0;
                if (alias > 1 && alias < t.Count && Is(t[alias].Text, "AS")) alias++;
                if (alias > 1 && alias < t.Count && t[alias].Type is TSqlTokenType.Identifier or QuotedIdentifier) bits.Add(t[alias].Text.Trim('[', ']'));
            }
            else if (create && Is(k.Text, "IDENTITY"))
            {
                // The IDENTITY seed and increment are discarded, so IDENTITY(100,5) still numbers
                // rows as SQLite's rowid does.
                t[i - 1] = t[i - 1] with { Text = "INTEGER" }; t.RemoveRange(i, Close(t, i + 1) - i + 1);
                if (Is(t[i].Text, "PRIMARY")) t.Insert(i + 2, new(TSqlTokenType.Identifier, "AUTOINCREMENT"));
            }
            else if (create && Is(k.Text, "max") && t[i - 1].Text == "(") t[i] = new(Integer, "-1");
            // Text compares ignoring case, as under SQL Server's default collation: declared columns,
            // and the text that CONVERT, LTRIM and RTRIM make (above).
            else if (create && TextType(k.Text) && next?.Text == "(") t.InsertRange(i + 4, NoCase);
        }
        for (var i = 0; i < t.Count; i++)
            if (Is(t[i].Text, "TOP"))
            {
                List<Tok> n;
                if (t[i + 1].Text == "(") { var close = Close(t, i + 1); n = t.GetRange(i + 2, close - i - 2); t.RemoveRange(i, close - i + 1); }
                else { n = [t[i + 1]]; t.RemoveRange(i, 2); }
                // LIMIT closes the SELECT that TOP opened: at its closing parenthesis or the end.
                int depth = 0, end = i;
                for (; end < t.Count; end++) { if (t[end].Text == "(") depth++; else if (t[end].Text == ")" && depth-- == 0) break; }
                t.InsertRange(end, [new(TSqlTokenType.Identifier, "LIMIT"), .. n]);
            }
            else if (Is(t[i].Text, "OFFSET") && t.FindIndex(i, x => Is(x.Text, "FETCH")) is var fetch and > 0)
            {
                var skip = t.GetRange(i + 1, fetch - i - 2); var only = t.FindIndex(fetch, x => Is(x.Text, "ONLY"));
                var take = t.GetRange(fetch + 2, only - fetch - 3);
                t.RemoveRange(i, only - i + 1); t.InsertRange(i, [new(TSqlTokenType.Identifier, "LIMIT"), .. take, new(TSqlTokenType.Identifier, "OFFSET"), .. skip]);
            }
        // DELETE a FROM T a JOIN … becomes a delete of T's rows that the join selects.
        if (t.Count > 3 && Is(t[0].Text, "DELETE") && Is(t[2].Text, "FROM"))
        {
            var alias = t[1].Text; var table = t[3].Text; t.RemoveRange(0, 3);
            t.InsertRange(0, [new(TSqlTokenType.Identifier, $"DELETE FROM {table} WHERE rowid IN (SELECT {alias}.rowid FROM")]); t.Add(new(RightParenthesis, ")"));
        }
        // ScriptDom gives <= , >= and <> as two tokens each.
        return string.Concat(t.Select((x, i) => i > 0 && !(t[i - 1].Text is "<" or ">" or "!" && x.Text is "=" or ">") ? " " + x.Text : x.Text));
    }

    /// <summary>
    /// OUTER APPLY(SELECT TOP(1) x,y FROM … ORDER BY …) a: each a.x becomes a correlated subquery.
    /// </summary>
    static void OuterApply(List<Tok> t)
    {
        for (var i = 0; i + 1 < t.Count; i++)
        {
            if (!Is(t[i].Text, "OUTER") || !Is(t[i + 1].Text, "APPLY")) continue;
            var close = Close(t, i + 2); var end = close + 1; if (Is(t[end].Text, "AS")) end++;
            var alias = t[end].Text; var inner = t.GetRange(i + 3, close - i - 3); t.RemoveRange(i, end - i + 1);
            var start = !Is(inner[1].Text, "TOP") ? 1 : inner[2].Text == "(" ? Close(inner, 2) + 1 : 3;
            int depth = 0, from = start; List<List<Tok>> items = [[]];
            for (; from < inner.Count; from++)
            {
                var x = inner[from];
                if (depth == 0 && Is(x.Text, "FROM")) break;
                if (x.Text == "(") depth++; else if (x.Text == ")") depth--;
                if (depth == 0 && x.Text == ",") items.Add([]); else items[^1].Add(x);
            }
            var head = inner.GetRange(0, start); var rest = inner.GetRange(from, inner.Count - from);
            for (var j = 0; j + 2 < t.Count; j++)
            {
                if (!Is(t[j].Text, alias) || t[j + 1].Text != ".") continue;
                var item = items.First(x => Is(x[^1].Text.Trim('[', ']'), t[j + 2].Text.Trim('[', ']')));
                var expression = item.Count > 1 && item[^2].Text != "." ? item.GetRange(0, item.Count - (Is(item[^2].Text, "AS") ? 2 : 1)) : item;
                // Each column becomes a scalar subquery that yields only the first row, so an
                // inner query with several rows does not multiply the outer rows as SQL Server's
                // OUTER APPLY does.
                t.RemoveRange(j, 3); t.InsertRange(j, [new(LeftParenthesis, "("), .. head, .. expression, .. rest, new(RightParenthesis, ")")]);
            }
            i--;
        }
    }

    static int Close(List<Tok> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++) { if (t[i].Text == "(") depth++; else if (t[i].Text == ")" && --depth == 0) return i; }
        throw new TsqlError(102, "Incorrect syntax: unclosed parenthesis.");
    }
    static readonly Tok[] NoCase = [new(TSqlTokenType.Identifier, "COLLATE"), new(TSqlTokenType.Identifier, "NOCASE")];
    static bool TextType(string type) => type.Split('(')[0].ToLowerInvariant() is "nvarchar" or "varchar" or "nchar" or "char";
    static bool Literal(List<Tok> t, int i) => i >= 0 && i < t.Count && t[i].Type is AsciiStringLiteral or UnicodeStringLiteral;
    static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static bool Nil(object? v) => v is null or DBNull;

    // ---- values ----
    internal static string Canon(DateTime d) => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fffffff", Inv);
    static DateTime Date(object v) => DateTime.Parse(Text(v), Inv);
    static string Text(object v) => v switch { string s => s, double d => d.ToString("0.##########", Inv), byte[] b => System.Convert.ToHexString(b), _ => System.Convert.ToString(v, Inv) ?? "" };

    /// <summary>
    /// Values as SQLite keeps them: bit as 0/1, decimal as REAL, dates as sortable text, GUIDs as
    /// upper-case text.
    /// </summary>
    internal static object? ToSqlite(object? v) => v switch
    {
        null or DBNull => null, bool b => b ? 1L : 0L, byte or short or int or long => System.Convert.ToInt64(v), decimal m => (double)m, float f => (double)f,
        DateTime d => Canon(d), DateTimeOffset o => Canon(o.DateTime), DateOnly d => Canon(d.ToDateTime(TimeOnly.MinValue)), TimeSpan s => s.ToString(),
        Guid g => g.ToString().ToUpperInvariant(), _ => v
    };

    static object? Convert(string type, object? v, bool soft)
    {
        if (Nil(v)) return null;
        try
        {
            // Integer targets are not range-checked and decimal targets are not rounded to their
            // declared scale: CONVERT(tinyint, 300) gives 300 and CONVERT(decimal(10,2), 1.239)
            // gives 1.239, where SQL Server raises an overflow error and gives 1.24.
            return type.Split('(')[0].Trim().ToLowerInvariant() switch
            {
                "date" => Canon(Date(v!).Date), "datetime" or "datetime2" or "smalldatetime" => Canon(Date(v!)),
                "bit" => System.Convert.ToDouble(v, Inv) != 0 ? 1L : 0L,
                "int" or "bigint" or "smallint" or "tinyint" => v is string s ? long.Parse(s.Trim(), Inv) : (long)Math.Truncate(System.Convert.ToDouble(v, Inv)),
                "decimal" or "numeric" or "float" or "real" or "money" => System.Convert.ToDouble(v, Inv),
                "uniqueidentifier" => Guid.Parse(Text(v!)).ToString().ToUpperInvariant(),
                _ => Text(v!)
            };
        }
        catch (Exception) when (soft) { return null; }
        catch (Exception) { throw new InvalidOperationException($"Conversion failed when converting '{v}' to {type}."); }
    }

    static object? JsonModify(object? json, string path, object? value)
    {
        if (Nil(json)) return null;
        // Only the 'append $' path is handled; SQL Server accepts any JSON path and the lax and
        // strict modes.
        if (!Is(path, "append $")) throw new InvalidOperationException($"JSON_MODIFY path '{path}' is not supported.");
        var array = JsonNode.Parse(Text(json!))!.AsArray();
        array.Add(value switch { string s when s.StartsWith(JsonMark) => JsonNode.Parse(s[JsonMark.Length..]), long l => JsonValue.Create(l), double d => JsonValue.Create(d), null or DBNull => null, _ => JsonValue.Create(Text(value)) });
        return array.ToJsonString();
    }
}
