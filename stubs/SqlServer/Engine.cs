// Stands in for SQL Server: a small replacement over SQLite for this project's tests and runs.
// Engine.cs: databases as SQLite files, sessions, statement execution and result typing.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Server maps database names to SQLite files in one folder, hands out one lock object per file
    /// and a drop counter that makes sessions reopen a file after it has been deleted. Session
    /// lexes a batch, splits it into statements and dispatches each by its first two words,
    /// ignoring some statements and rewriting others into SQLite. It runs each statement under its
    /// database's lock and returns a list of events: result sets, done counts, errors and database
    /// changes. Result columns are then given SQL Server types from the declared types or, failing
    /// those, from the values.
    /// </summary>
    enum CT { Int1, Int2, Int4, Int8, Bit, Float, Date, Str, Bin }

    class Col
    {
        public string Name; public CT Type; public bool Nullable = true, Identity, Key, Expression = true;
        public string BaseTable, BaseColumn; public int TableNum;
    }

    abstract class Ev { }
    class ResultEv : Ev { public Col[] Cols; public List<object[]> Rows = new List<object[]>(); public List<string> Tables; }
    class DoneEv : Ev { public long Count = -1; public ushort CurCmd; public bool Error; }
    class ErrorEv : Ev { public string Message; public int Number; public byte Class = 16; }
    class EnvDbEv : Ev { public string Old, New; }

    class Server
    {
        public readonly string Folder;
        readonly Dictionary<string, object> locks = new Dictionary<string, object>();
        public Server(string folder) { Folder = Path.GetFullPath(folder); Directory.CreateDirectory(Folder); }

        public static void Check(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0 || name.StartsWith("."))
                throw new SqlError("Invalid database name '" + name + "'.", 15);
        }

        // The file of a database, found without regard to case; null if it does not exist.
        public string Find(string name)
        {
            Check(name);
            if (name.Equals("master", StringComparison.OrdinalIgnoreCase)) { string m = Path.Combine(Folder, "master.db"); Create(m); return m; }
            return Directory.EnumerateFiles(Folder, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public string Create(string path)
        {
            if (File.Exists(path)) return path;
            using var c = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL"; // readers do not wait for writers
            cmd.ExecuteNonQuery();
            return path;
        }

        // bumped when a database is dropped, so that sessions still holding it (pooled connections) reopen it
        readonly Dictionary<string, int> generation = new Dictionary<string, int>();
        public int Generation(string path, bool bump = false)
        {
            lock (generation) { generation.TryGetValue(path, out int g); if (bump) generation[path] = ++g; return g; }
        }

        public object LockOf(string path) { lock (locks) { if (!locks.TryGetValue(path, out var l)) locks[path] = l = new object(); return l; } }

        public SqliteConnection Connect(string path)
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 60 }.ToString());
            c.Open();
            c.CreateFunction("getdate", () => Sql.Store(DateTime.Now), false);
            c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA synchronous=NORMAL";
            cmd.ExecuteNonQuery();
            return c;
        }
    }

    class Session : IDisposable
    {
        readonly Server srv;
        public readonly int Id;
        public string LoginDb = "master", Db;
        string path;
        int gen;
        SqliteConnection conn;
        bool fmtOnly, browse, afterIf;
        public bool Pinned; // scripts run at start: USE and CREATE/DROP DATABASE leave the target database alone

        public Session(Server s, int id) { srv = s; Id = id; }
        public void Dispose() { conn?.Dispose(); conn = null; }
        public void Interrupt() { try { var c = conn; if (c != null) SQLitePCL.raw.sqlite3_interrupt(c.Handle); } catch (Exception) { } }

        public void Use(string name)
        {
            string p = srv.Find(name) ?? throw new SqlError("Database '" + name + "' does not exist. Make sure that the name is entered correctly.", 911);
            var c = srv.Connect(p);
            conn?.Dispose();
            conn = c; path = p; gen = srv.Generation(p);
            Db = name.Equals("master", StringComparison.OrdinalIgnoreCase) ? "master" : Path.GetFileNameWithoutExtension(p);
        }

        // Connection reset (pooled connection reused): back to the login database and default options.
        public bool Reset()
        {
            fmtOnly = browse = false;
            if (Db == LoginDb) return false;
            Use(LoginDb); return true;
        }

        public List<Ev> Batch(string sql, Dictionary<string, object> pars)
        {
            var evs = new List<Ev>();
            List<List<Tok>> stmts;
            try { stmts = Sql.Split(Sql.Lex(sql)); }
            catch (Exception e) { Fail(evs, e); return evs; }
            foreach (var st in stmts)
            {
                try { if (!Exec(st, pars, evs)) break; }
                catch (Exception e)
                {
                    Fail(evs, e);
                    Console.WriteLine($"#{Id} error: {evs.OfType<ErrorEv>().Last().Message} | {Short(Sql.Render(st))}");
                }
            }
            if (evs.Count == 0) evs.Add(new DoneEv());
            return evs;
        }

        static string Short(string s) => s.Length > 160 ? s.Substring(0, 160) + "..." : s;

        static void Fail(List<Ev> evs, Exception e)
        {
            string m = e.Message;
            if (e is SqliteException) { var mq = System.Text.RegularExpressions.Regex.Match(m, @"^SQLite Error \d+: '(.*)'\.$", System.Text.RegularExpressions.RegexOptions.Singleline); if (mq.Success) m = mq.Groups[1].Value; }
            // Errors raised by SQLite itself carry number 50000 here, not the number SQL Server
            // would report for the same failure.
            evs.Add(new ErrorEv { Message = m, Number = e is SqlError q ? q.Number : 50000 });
            evs.Add(new DoneEv { Error = true });
        }

        static string Word(List<Tok> s, int i) => i < s.Count && s[i].Kind == K.Word ? s[i].Text.ToUpperInvariant() : "";

        // Runs one statement; false stops the batch (the rest belongs to a CREATE PROCEDURE/FUNCTION/TRIGGER body).
        bool Exec(List<Tok> s, Dictionary<string, object> pars, List<Ev> evs)
        {
            string w0 = Word(s, 0), w1 = Word(s, 1);
            if (Pinned && (w0 == "USE" || w1 == "DATABASE")) { evs.Add(new DoneEv()); return true; }
            // after IF [NOT] EXISTS (...), whose condition is not evaluated: CREATE TABLE/DROP do not fail on what exists or not
            bool cond = afterIf && (w0 == "CREATE" && w1 == "TABLE" || w0 == "DROP" && (w1 == "TABLE" || w1 == "VIEW" || w1 == "INDEX"));
            afterIf = w0 == "IF" || afterIf && w0 == "BEGIN";
            if (cond) s.InsertRange(2, Sql.Lex(w0 == "CREATE" ? "IF NOT EXISTS" : "IF EXISTS"));
            switch (w0)
            {
                case "USE":
                    string old = Db; Use(s[1].Text);
                    evs.Add(new EnvDbEv { Old = old, New = Db }); evs.Add(new DoneEv());
                    return true;
                case "SET":
                    if (w1 == "FMTONLY") fmtOnly = Word(s, 2) == "ON";
                    if (w1 == "NO_BROWSETABLE") browse = Word(s, 2) == "ON";
                    evs.Add(new DoneEv()); return true;
                case "CREATE":
                    if (w1 == "DATABASE")
                    {
                        Server.Check(s[2].Text);
                        if (srv.Find(s[2].Text) != null) throw new SqlError("Database '" + s[2].Text + "' already exists. Choose a different database name.", 1801);
                        srv.Create(Path.Combine(srv.Folder, s[2].Text + ".db"));
                        Console.WriteLine($"#{Id} database {s[2].Text} created");
                        evs.Add(new DoneEv()); return true;
                    }
                    if (w1 == "TABLE") return Run(Sql.CreateTable(s), null, evs, 0);
                    if (w1 == "INDEX" || w1 == "UNIQUE" || w1 == "CLUSTERED" || w1 == "NONCLUSTERED") return Run(Sql.StripStorage(s), null, evs, 0);
                    if (w1 == "VIEW") return Run(Sql.RewriteDml(s, null), null, evs, 0);
                    evs.Add(new DoneEv());
                    // Procedures, functions and triggers are not created, and the rest of the
                    // batch is skipped, whereas SQL Server stores the object so that it can later
                    // be executed.
                    return !(w1 == "PROC" || w1 == "PROCEDURE" || w1 == "FUNCTION" || w1 == "TRIGGER");
                case "DROP":
                    if (w1 == "DATABASE")
                    {
                        foreach (var n in s.Skip(2).Where(t => t.IsIdent))
                        {
                            string p = n.Text.Equals("master", StringComparison.OrdinalIgnoreCase) ? null : srv.Find(n.Text);
                            if (p == null) throw new SqlError("Cannot drop the database '" + n.Text + "', because it does not exist or you do not have permission.", 3701);
                            // Only the session's own current database counts as in use here; SQL
                            // Server also refuses the drop while any other connection is using the
                            // database.
                            if (p == path) throw new SqlError("Cannot drop database \"" + n.Text + "\" because it is currently in use.", 3702);
                            lock (srv.LockOf(p)) { srv.Generation(p, true); foreach (var f in new[] { p, p + "-wal", p + "-shm" }) File.Delete(f); }
                            Console.WriteLine($"#{Id} database {n.Text} dropped");
                        }
                        evs.Add(new DoneEv()); return true;
                    }
                    if (w1 == "INDEX") { int on = s.FindIndex(t => t.IsWord("ON")); if (on > 0) s = s.GetRange(0, on); }
                    if (w1 == "TABLE" || w1 == "INDEX" || w1 == "VIEW") return Run(s, null, evs, 0);
                    evs.Add(new DoneEv()); return true;
                case "ALTER":
                    if (w1 == "TABLE") return Alter(s, evs);
                    evs.Add(new DoneEv()); return true;
                case "TRUNCATE":
                    return Run(Sql.Lex("DELETE FROM").Concat(s.Skip(2)).ToList(), null, evs, 0xC4);
                case "BEGIN":
                case "COMMIT":
                case "ROLLBACK":
                    if (w0 == "BEGIN" && w1 != "TRAN" && w1 != "TRANSACTION") break;
                    return Run(Sql.Lex(w0 == "BEGIN" ? "BEGIN" : w0), null, evs, 0);
                case "SELECT": case "INSERT": case "UPDATE": case "DELETE": case "WITH": case "VALUES": case "REPLACE": case "PRAGMA":
                    var p2 = new Dictionary<string, object>(pars ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
                    ushort cur = (ushort)(w0 == "SELECT" ? 0xC1 : w0 == "INSERT" ? 0xC3 : w0 == "DELETE" ? 0xC4 : w0 == "UPDATE" ? 0xC5 : 0);
                    if (fmtOnly && cur != 0xC1) break;
                    return Run(Sql.RewriteDml(s, p2), p2, evs, cur);
                case "IF": case "ELSE": case "END": case "DECLARE": case "EXEC": case "EXECUTE": case "PRINT": case "GRANT": case "DENY":
                case "REVOKE": case "DBCC": case "RAISERROR": case "RETURN": case "WHILE": case "CHECKPOINT":
                    break; // IF conditions are taken as true (the statements after them run), the rest has nothing to do here
                default:
                    return Run(s, null, evs, 0);
            }
            evs.Add(new DoneEv());
            return true;
        }

        bool Alter(List<Tok> s, List<Ev> evs)
        {
            if (s.Count < 4) throw new SqlError("Incorrect syntax near 'ALTER'.", 102);
            var table = s[2];
            var rest = s.Skip(3).ToList();
            if (rest[0].IsWord("WITH")) rest.RemoveRange(0, 2);
            string a = Word(rest, 0), b = Word(rest, 1);
            if (a == "ADD" && b == "CONSTRAINT") { rest.RemoveRange(1, 2); b = Word(rest, 1); }
            if (a == "ADD" && b == "DEFAULT")
            {
                int f = rest.FindLastIndex(t => t.IsWord("FOR"));
                var expr = rest.GetRange(2, f - 2);
                lock (srv.LockOf(path))
                {
                    string tsql = Scalar("SELECT sql FROM sqlite_master WHERE type='table' AND name=@n COLLATE NOCASE", table.Text) as string
                        ?? throw new SqlError("Cannot find the object \"" + table.Text + "\".", 4902);
                    string nsql = Sql.WithDefault(tsql, rest[f + 1].Text, expr);
                    long v = (long)Scalar("PRAGMA schema_version", null);
                    using var tr = conn.BeginTransaction();
                    Scalar("PRAGMA writable_schema=ON", null);
                    Scalar("UPDATE sqlite_master SET sql=@s WHERE type='table' AND name=@n COLLATE NOCASE", table.Text, nsql);
                    Scalar("PRAGMA schema_version=" + (v + 1), null);
                    Scalar("PRAGMA writable_schema=OFF", null);
                    tr.Commit();
                }
                evs.Add(new DoneEv()); return true;
            }
            if (a == "ADD" && (b == "PRIMARY" || b == "UNIQUE"))
            {
                int open = rest.FindIndex(t => t.Is("("));
                // PRIMARY KEY and UNIQUE become a unique index with a generated name, not a
                // constraint under the name given, so no primary key is recorded, unlike SQL
                // Server.
                var idx = Sql.Lex("CREATE UNIQUE INDEX IF NOT EXISTS").Concat(new[] { new Tok(K.Name, "ux_" + table.Text + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)), new Tok(K.Word, "ON"), table })
                    .Concat(rest.GetRange(open, Sql.Close(rest, open) - open + 1)).ToList();
                return Run(idx, null, evs, 0);
            }
            // Foreign keys, check constraints, NOCHECK and dropped constraints are accepted but
            // not recorded, so, unlike SQL Server, they are never enforced.
            if (a == "ADD" && (b == "FOREIGN" || b == "CHECK") || a == "CHECK" || a == "NOCHECK" || a == "DROP" && b == "CONSTRAINT" || a == "SET")
            { evs.Add(new DoneEv()); return true; }
            if (a == "ADD")
            {
                foreach (var col in Sql.Items(rest.Skip(1).ToList()))
                {
                    var c = col[0].IsWord("COLUMN") ? col.Skip(1).ToList() : col;
                    var def = Sql.Column(Sql.StripStorage(c), out _);
                    var stmt = new List<Tok> { s[0], s[1], table, new Tok(K.Word, "ADD"), new Tok(K.Word, "COLUMN") };
                    stmt.AddRange(def);
                    Run(stmt, null, null, 0);
                }
                evs.Add(new DoneEv()); return true;
            }
            // ALTER COLUMN, which SQL Server supports, is refused here.
            if (a == "ALTER") throw new SqlError("ALTER COLUMN is not supported by this stand-in.", 50000);
            return Run(s, null, evs, 0);
        }

        object Scalar(string sql, string n, string v = null)
        {
            using var c = conn.CreateCommand();
            c.CommandText = sql;
            if (n != null) c.Parameters.AddWithValue("@n", n);
            if (v != null) c.Parameters.AddWithValue("@s", v);
            return c.ExecuteScalar();
        }

        static object Bind(object v) => v switch
        {
            null => DBNull.Value,
            DateTime d => Sql.Store(d),
            DateTimeOffset o => Sql.Store(o.DateTime),
            TimeSpan t => Sql.Store(new DateTime(1900, 1, 1) + t),
            bool b => b ? 1 : 0,
            decimal m => (double)m,
            Guid g => g.ToString().ToUpperInvariant(),
            _ => v,
        };

        bool Run(List<Tok> s, Dictionary<string, object> pars, List<Ev> evs, ushort curCmd)
        {
            // a text holding NUL goes in as UTF-8 bytes cast to text: SQLite's text binding may stop at the first NUL
            if (pars != null)
                s = s.Select(t => t.Kind == K.Param && pars.TryGetValue(t.Text, out var v) && v is string x && x.IndexOf('\0') >= 0
                    ? new Tok(K.Word, "CAST(" + t.Text + " AS TEXT)") : t).ToList();
            string sql = Sql.Render(s);
            var missing = s.FirstOrDefault(t => t.Kind == K.Param && (pars == null || !pars.ContainsKey(t.Text)));
            if (missing != null) throw new SqlError("Must declare the scalar variable \"" + missing.Text + "\".", 137);
            if (conn == null || srv.Generation(path) != gen) Use(Db ?? LoginDb);
            ResultEv res = null; long count = -1;
            // statements of one database run one at a time, except inside an explicit transaction (SQLite then waits itself)
            lock (SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0 ? new object() : srv.LockOf(path))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                if (pars != null)
                    foreach (var p in pars)
                        if (sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            int at = sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase);
                            cmd.Parameters.AddWithValue(sql.Substring(at, p.Key.Length), p.Value is string x && x.IndexOf('\0') >= 0 ? Encoding.UTF8.GetBytes(x) : Bind(p.Value));
                        }
                using var r = cmd.ExecuteReader();
                if (r.FieldCount > 0) res = Read(r);
                else if (curCmd != 0 && curCmd != 0xC1) count = r.RecordsAffected;
            }
            if (evs == null) return true;
            if (res != null) { evs.Add(res); count = res.Rows.Count; }
            evs.Add(new DoneEv { Count = count, CurCmd = curCmd });
            return true;
        }

        ResultEv Read(SqliteDataReader r)
        {
            int n = r.FieldCount;
            var res = new ResultEv { Cols = new Col[n] };
            var decl = new string[n];
            DataTable schema = browse ? r.GetSchemaTable() : null;
            bool first = true;
            while (fmtOnly ? false : r.Read())
            {
                if (first) for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
                first = false;
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                res.Rows.Add(row);
            }
            if (first) for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
            if (schema != null) res.Tables = new List<string>();
            for (int i = 0; i < n; i++)
            {
                var c = res.Cols[i] = new Col { Name = r.GetName(i) };
                int colon = c.Name.LastIndexOf(':');
                if (colon > 0 && c.Name.Substring(colon + 1).All(char.IsDigit) && res.Cols.Take(i).Any(x => x.Name.Equals(c.Name.Substring(0, colon), StringComparison.OrdinalIgnoreCase)))
                    c.Name = c.Name.Substring(0, colon);
                if (schema != null)
                {
                    var sr = schema.Rows[i];
                    c.Expression = sr["IsExpression"] is bool e && e;
                    if (!c.Expression)
                    {
                        decl[i] = sr["DataTypeName"] as string ?? decl[i];
                        c.BaseTable = sr["BaseTableName"] as string; c.BaseColumn = sr["BaseColumnName"] as string;
                        c.Key = sr["IsKey"] is bool k && k; c.Identity = sr["IsAutoIncrement"] is bool ai && ai;
                        c.Nullable = !(sr["AllowDBNull"] is bool an) || an;
                        if (c.BaseTable != null)
                        {
                            int t = res.Tables.FindIndex(x => x.Equals(c.BaseTable, StringComparison.OrdinalIgnoreCase));
                            if (t < 0) { res.Tables.Add(c.BaseTable); t = res.Tables.Count - 1; }
                            c.TableNum = t + 1;
                        }
                    }
                }
                c.Type = TypeOf(decl[i], res.Rows.Select(x => x[i]));
                foreach (var row in res.Rows) row[i] = Convert(row[i], c.Type);
                if ((c.Type == CT.Int4) && res.Rows.Any(x => x[i] is long)) { c.Type = CT.Int8; foreach (var row in res.Rows) if (row[i] is int v) row[i] = (long)v; }
            }
            return res;
        }

        // The SQL Server type of a result column: from the declared type of a table column, else from the values.
        static CT TypeOf(string decl, IEnumerable<object> values)
        {
            string d = (decl ?? "").ToLowerInvariant();
            int p = d.IndexOf('('); if (p >= 0) d = d.Substring(0, p);
            switch (d.Trim())
            {
                case "int": case "int4": return CT.Int4;
                case "bigint": return CT.Int8;
                case "smallint": return CT.Int2;
                case "tinyint": return CT.Int1;
                case "bit": case "boolean": return CT.Bit;
                case "datetime": case "smalldatetime": case "date": case "datetime2": return CT.Date;
                // decimal, numeric, money and smallmoney come back as float, not as exact decimals
                // as in SQL Server. Decimal parameters are also bound as double in Bind, so values
                // with more significant digits than a double can hold lose precision.
                case "float": case "double": case "decimal": case "numeric": case "money": case "smallmoney": return CT.Float;
                // uniqueidentifier columns come back as strings here, whereas SQL Server returns
                // them as GUIDs.
                case "char": case "nchar": case "varchar": case "nvarchar": case "ntext": case "sysname": case "xml": case "uniqueidentifier": return CT.Str;
                case "binary": case "varbinary": case "image": case "timestamp": case "rowversion": return CT.Bin;
            }
            var vs = values.Where(v => v != null).ToList();
            if (vs.Count == 0) return d == "integer" ? CT.Int4 : d == "real" ? CT.Float : CT.Str;
            if (vs.All(v => v is long)) return CT.Int4;
            if (vs.All(v => v is long || v is double)) return CT.Float;
            if (vs.All(v => v is byte[])) return CT.Bin;
            if (vs.All(v => v is string t && t.Length >= 19 && t.Length <= 23 && t[4] == '-' && t[10] == ' ' && Sql.TryDate(t, true, out _))) return CT.Date;
            return CT.Str;
        }

        static readonly Encoding latin1 = Encoding.Latin1;

        static object Convert(object v, CT t)
        {
            if (v == null) return null;
            var inv = CultureInfo.InvariantCulture;
            string s = v as string;
            switch (t)
            {
                case CT.Int1: case CT.Int2: case CT.Int4: case CT.Int8:
                    long l = v is long x ? x : v is double dd ? (long)dd : long.TryParse(s?.Trim(), out var pl) ? pl : double.TryParse(s, NumberStyles.Float, inv, out var pd) ? (long)pd : 0;
                    return t == CT.Int1 ? (byte)l : t == CT.Int2 ? (short)l : t == CT.Int4 && l >= int.MinValue && l <= int.MaxValue ? (int)l : (object)l;
                case CT.Bit:
                    if (s != null) return s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || double.TryParse(s, NumberStyles.Float, inv, out var bd) && bd != 0;
                    return System.Convert.ToDouble(v, inv) != 0;
                case CT.Float:
                    return s != null ? (double.TryParse(s, NumberStyles.Float, inv, out var f) ? f : 0.0) : System.Convert.ToDouble(v, inv);
                case CT.Date:
                    if (s == null) return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, inv));
                    if (Sql.TryDate(s, false, out var dt) || DateTime.TryParse(s, inv, DateTimeStyles.None, out dt)) return dt;
                    return null;
                case CT.Bin:
                    return v is byte[] ? v : latin1.GetBytes(System.Convert.ToString(v, inv));
                default:
                    return v is byte[] bb ? latin1.GetString(bb) : v is double db ? db.ToString("R", inv) : System.Convert.ToString(v, inv);
            }
        }
    }
}
