// Stands in for SQL Server: a small replacement over SQLite for this project's tests and runs.
// Sql.cs: T-SQL/Jet lexer, statement splitter and the rewrites SQLite needs (TOP, #dates#, [T.C], DDL types).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    enum K { Word, Name, Str, Num, Date, Param, Op }

    class Tok
    {
        public K Kind; public string Text;
        public Tok(K k, string t) { Kind = k; Text = t; }
        public bool Is(string w) => Kind == K.Op ? Text == w : IsWord(w);
        public bool IsWord(string w) => Kind == K.Word && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase);
        public bool IsIdent => Kind == K.Word || Kind == K.Name;
        public override string ToString() => Kind switch
        {
            K.Name => Text.Contains(']') ? "\"" + Text.Replace("\"", "\"\"") + "\"" : "[" + Text + "]",
            K.Str => "'" + Text.Replace("'", "''") + "'",
            K.Date => "#" + Text + "#",
            _ => Text,
        };
    }

    static class Sql
    {
        public const string DateForm = "yyyy-MM-dd HH:mm:ss";

        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                // N'...' is read as a plain string, so this stub makes no difference between
                // Unicode and non-Unicode literals, which SQL Server types as nvarchar and
                // varchar.
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder(); i++;
                    while (i < n)
                    {
                        if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    r.Add(new Tok(c == '\'' ? K.Str : K.Name, sb.ToString()));
                    continue;
                }
                // A #...# date literal (one line, under 48 characters) is accepted here, though
                // SQL Server has no such literal; otherwise '#' falls through to a name, as in
                // temporary table names.
                if (c == '#')
                {
                    int e = s.IndexOf('#', i + 1);
                    if (e > i && e - i < 48 && s.IndexOf('\n', i, e - i) < 0) { r.Add(new Tok(K.Date, s.Substring(i + 1, e - i - 1))); i = e + 1; continue; }
                }
                if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    int st = i;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || (s[i] == '+' || s[i] == '-') && (s[i - 1] == 'e' || s[i - 1] == 'E') && !s.Substring(st, i - st).StartsWith("0x", StringComparison.OrdinalIgnoreCase))) i++;
                    r.Add(new Tok(K.Num, s.Substring(st, i - st)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '$' || c == '#')
                {
                    int st = i; i++;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '$' || s[i] == '#')) i++;
                    string w = s.Substring(st, i - st);
                    r.Add(new Tok(w[0] == '@' && !w.StartsWith("@@") ? K.Param : K.Word, w));
                    continue;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||" || two == "!<" || two == "!>") { r.Add(new Tok(K.Op, two)); i += 2; continue; }
                r.Add(new Tok(K.Op, c.ToString())); i++;
            }
            // drop schema prefixes "dbo." and split "[Table.Col]" into [Table].[Col]
            var o = new List<Tok>();
            for (int k = 0; k < r.Count; k++)
            {
                var t = r[k];
                // Each dbo. prefix is dropped, so dbo.T and T name the same table; other schema
                // prefixes are kept as written, unlike SQL Server, which resolves every schema.
                if (t.IsIdent && t.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && k + 1 < r.Count && r[k + 1].Is(".")) { k++; continue; }
                // A bracketed name holding dots is split into parts, whereas SQL Server reads
                // [A.B] as one identifier whose name contains a dot.
                if (t.Kind == K.Name && t.Text.Contains('.') && !t.Text.StartsWith(".") && !t.Text.EndsWith("."))
                {
                    var parts = t.Text.Split('.');
                    for (int p = 0; p < parts.Length; p++) { if (p > 0) o.Add(new Tok(K.Op, ".")); o.Add(new Tok(K.Name, parts[p])); }
                    continue;
                }
                o.Add(t);
            }
            return o;
        }

        public static string Render(IEnumerable<Tok> toks)
        {
            var sb = new StringBuilder();
            Tok prev = null;
            foreach (var t in toks)
            {
                if (prev != null && !(t.Is(".") || prev.Is(".") || t.Is(",") || t.Is(")") || prev.Is("("))) sb.Append(' ');
                sb.Append(t); prev = t;
            }
            return sb.ToString();
        }

        static readonly HashSet<string> starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "USE", "SET", "EXEC", "EXECUTE", "GRANT", "DENY", "REVOKE", "PRINT", "DECLARE", "IF", "BEGIN", "COMMIT", "ROLLBACK", "TRUNCATE", "DBCC", "RAISERROR", "RETURN", "END", "WHILE" };

        // Splits a batch into statements: at ';' and at depth-0 keywords that start a T-SQL statement (no separator is needed in T-SQL).
        public static List<List<Tok>> Split(List<Tok> toks)
        {
            var res = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0, cases = 0;
            bool seenSet = false, seenSelect = false;
            void Flush() { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); seenSet = seenSelect = false; }
            foreach (var t in toks)
            {
                if (t.Is("(")) depth++;
                else if (t.Is(")")) depth--;
                else if (t.Is(";") && depth <= 0) { Flush(); continue; }
                if (t.IsWord("CASE")) cases++;
                bool caseEnd = t.IsWord("END") && cases > 0;
                if (caseEnd) cases--;
                if (depth == 0 && t.Kind == K.Word && starters.Contains(t.Text) && cur.Count > 0)
                {
                    string first = cur[0].Text.ToUpperInvariant(), w = t.Text.ToUpperInvariant();
                    var prev = cur[cur.Count - 1];
                    bool join = false;
                    if (w == "END") join = caseEnd;
                    else if (w == "SELECT") join = prev.IsWord("UNION") || prev.IsWord("ALL") || prev.IsWord("EXCEPT") || prev.IsWord("INTERSECT") || prev.IsWord("AS") || prev.Is("(") || first == "INSERT" && !seenSelect;
                    else if (w == "SET") join = first == "UPDATE" && !seenSet || first == "ALTER" || prev.IsWord("DELETE") || prev.IsWord("UPDATE");
                    else if (w == "UPDATE" || w == "DELETE" || w == "INSERT") join = prev.IsWord("ON") || prev.IsWord("FOR") || prev.IsWord("OF") || prev.IsWord("AFTER") || prev.Is(",");
                    else if (w == "DROP" || w == "ALTER") join = first == "ALTER" && cur.Count == 3;
                    if (w == "SELECT") seenSelect = true;
                    if (!join) Flush();
                }
                if (depth == 0 && t.IsWord("SET")) seenSet = true;
                if (depth == 0 && (t.IsWord("SELECT") || t.IsWord("VALUES"))) seenSelect = true;
                cur.Add(t);
            }
            Flush();
            return res;
        }

        static readonly Regex ymd = new Regex(@"^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})(?:[ T]+(.+))?$");
        static readonly Regex ymdCompact = new Regex(@"^(\d{4})(\d{2})(\d{2})(?: +(.+))?$");
        static readonly Regex mdy = new Regex(@"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{4})(?: +(.+))?$");
        static readonly Regex hms = new Regex(@"^(\d{1,2}):(\d{1,2})(?::(\d{1,2})(?:\.(\d{1,7}))?)?\s*([AaPp]\.?[Mm]\.?)?$");

        // Parses the date forms the code writes (Jet #...# literals and strings); time alone gives 1900-01-01.
        public static bool TryDate(string s, bool yearFirstOnly, out DateTime d)
        {
            d = default; s = s.Trim();
            int y = 1900, mo = 1, dd = 1; string time = null;
            Match m;
            // The year-first, yyyymmdd and month-first forms are fixed here, unlike SQL Server,
            // where ambiguous forms follow SET DATEFORMAT and the language setting; '03/04/2020'
            // always gives March 4 in this stub.
            if ((m = ymd.Match(s)).Success || !yearFirstOnly && (m = ymdCompact.Match(s)).Success) { y = int.Parse(m.Groups[1].Value); mo = int.Parse(m.Groups[2].Value); dd = int.Parse(m.Groups[3].Value); time = m.Groups[4].Success ? m.Groups[4].Value : null; }
            else if (yearFirstOnly) return false;
            else if ((m = mdy.Match(s)).Success) { mo = int.Parse(m.Groups[1].Value); dd = int.Parse(m.Groups[2].Value); y = int.Parse(m.Groups[3].Value); time = m.Groups[4].Success ? m.Groups[4].Value : null; }
            else time = s;
            int h = 0, mi = 0, se = 0; double frac = 0;
            if (time != null)
            {
                var t = hms.Match(time.Trim());
                if (!t.Success) return false;
                h = int.Parse(t.Groups[1].Value); mi = int.Parse(t.Groups[2].Value);
                if (t.Groups[3].Success) se = int.Parse(t.Groups[3].Value);
                if (t.Groups[4].Success) frac = double.Parse("0." + t.Groups[4].Value, CultureInfo.InvariantCulture);
                if (t.Groups[5].Success) { bool pm = char.ToUpperInvariant(t.Groups[5].Value[0]) == 'P'; if (h == 12) h = 0; if (pm) h += 12; }
            }
            try { d = new DateTime(y, mo, dd, h, mi, se).AddTicks((long)Math.Round(frac * 1e7)); return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Fractions are cut to whole milliseconds by .fff, while SQL Server's datetime rounds to
        /// steps of about 3 ms.
        /// </summary>
        public static string Store(DateTime d) => d.ToString(d.Millisecond != 0 ? DateForm + ".fff" : DateForm, CultureInfo.InvariantCulture);

        // Rewrites of a DML statement: #dates#, date strings, TOP n, a few T-SQL functions. Literals holding control
        // characters (NUL cannot pass through SQLite's SQL text) become parameters.
        public static List<Tok> RewriteDml(List<Tok> s, Dictionary<string, object> pars)
        {
            var o = new List<Tok>(s.Count + 4);
            for (int i = 0; i < s.Count; i++)
            {
                var t = s[i];
                if (t.Kind == K.Date && TryDate(t.Text, false, out var d)) t = new Tok(K.Str, Store(d));
                else if (t.Kind == K.Str && t.Text.Length >= 8 && t.Text.Length <= 30 && char.IsDigit(t.Text[0]) && TryDate(t.Text, true, out d)) t = new Tok(K.Str, Store(d));
                else if (t.Kind == K.Str && pars != null && t.Text.Any(ch => ch < ' ' && ch != '\t' && ch != '\r' && ch != '\n'))
                {
                    string p = "@__lit" + pars.Count; pars[p] = t.Text; t = new Tok(K.Param, p);
                }
                else if (t.IsWord("@@IDENTITY")) t = new Tok(K.Word, "last_insert_rowid()");
                else if ((t.IsWord("SCOPE_IDENTITY") || t.IsWord("GETDATE") || t.IsWord("NEWID")) && i + 2 < s.Count && s[i + 1].Is("(") && s[i + 2].Is(")"))
                { t = new Tok(K.Word, t.IsWord("SCOPE_IDENTITY") ? "last_insert_rowid()" : t.Text.ToLowerInvariant() + "()"); i += 2; }
                else if (t.IsWord("ISNULL") && i + 1 < s.Count && s[i + 1].Is("(")) t = new Tok(K.Word, "ifnull");
                else if (t.IsWord("LEN") && i + 1 < s.Count && s[i + 1].Is("(")) t = new Tok(K.Word, "length");
                else if (t.IsWord("TOP") && o.Count > 0 && (o[o.Count - 1].IsWord("SELECT") || o[o.Count - 1].IsWord("DISTINCT") || o[o.Count - 1].IsWord("ALL")))
                {
                    int j = i + 1; string lim = null;
                    if (j < s.Count && s[j].Kind == K.Num) { lim = s[j].Text; j++; }
                    else if (j + 2 < s.Count && s[j].Is("(") && s[j + 2].Is(")")) { lim = s[j + 1].ToString(); j += 3; }
                    // TOP n PERCENT, which SQL Server supports, is not rewritten here and passes
                    // on as written.
                    if (lim != null && !(j < s.Count && s[j].IsWord("PERCENT")))
                    {
                        // LIMIT goes at the end of this SELECT's scope (before the closing parenthesis, or at the end)
                        int depth = 0, k = j;
                        for (; k < s.Count; k++) { if (s[k].Is("(")) depth++; else if (s[k].Is(")")) { if (depth == 0) break; depth--; } }
                        var rest = RewriteDml(s.GetRange(j, k - j), pars);
                        o.AddRange(rest); o.Add(new Tok(K.Word, "LIMIT")); o.Add(new Tok(K.Num, lim));
                        i = k - 1; continue;
                    }
                }
                o.Add(t);
            }
            return o;
        }

        static readonly HashSet<string> textTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname", "xml", "uniqueidentifier" };
        static readonly HashSet<string> dropWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE" };

        // Removes SQL Server storage clauses: CLUSTERED, WITH (...), ON [PRIMARY], TEXTIMAGE_ON x, INCLUDE (...), NOT FOR REPLICATION.
        public static List<Tok> StripStorage(List<Tok> s)
        {
            var o = new List<Tok>();
            for (int i = 0; i < s.Count; i++)
            {
                var t = s[i];
                if (t.Kind == K.Word && dropWords.Contains(t.Text)) continue;
                if ((t.IsWord("WITH") || t.IsWord("INCLUDE")) && i + 1 < s.Count && s[i + 1].Is("(")) { i = Close(s, i + 1); continue; }
                if ((t.IsWord("ON") && i + 1 < s.Count && s[i + 1].IsIdent && s[i + 1].Text.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) && (i + 2 >= s.Count || !s[i + 2].Is("(") && !s[i + 2].Is(".")))
                    || t.IsWord("TEXTIMAGE_ON") || t.IsWord("FILESTREAM_ON")) { i++; continue; }
                if (t.IsWord("NOT") && i + 2 < s.Count && s[i + 1].IsWord("FOR") && s[i + 2].IsWord("REPLICATION")) { i += 2; continue; }
                o.Add(t);
            }
            return o;
        }

        // index of the ')' matching the '(' at i
        public static int Close(List<Tok> s, int i)
        {
            int depth = 0;
            for (; i < s.Count; i++) { if (s[i].Is("(")) depth++; else if (s[i].Is(")") && --depth == 0) return i; }
            return s.Count - 1;
        }

        // Splits tokens at depth-0 commas.
        public static List<List<Tok>> Items(List<Tok> s)
        {
            var res = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            foreach (var t in s)
            {
                if (t.Is("(")) depth++; else if (t.Is(")")) depth--;
                if (depth == 0 && t.Is(",")) { res.Add(new List<Tok>()); continue; }
                res[res.Count - 1].Add(t);
            }
            return res.Where(x => x.Count > 0).ToList();
        }

        // A column definition for SQLite: type unbracketed and lower case, (max) dropped, IDENTITY → INTEGER PRIMARY KEY
        // AUTOINCREMENT, text types compare without case (as SQL Server's usual collation).
        public static List<Tok> Column(List<Tok> c, out bool identity)
        {
            identity = false;
            var o = new List<Tok> { c[0] };
            int i = 1;
            string type = null;
            if (i < c.Count && c[i].IsIdent && !IsConstraintWord(c[i]))
            {
                type = c[i].Text.ToLowerInvariant(); if (type == "text") type = "ntext";
                o.Add(new Tok(K.Word, type)); i++;
                if (i < c.Count && c[i].Is("("))
                {
                    int e = Close(c, i);
                    if (!(e == i + 2 && c[i + 1].IsIdent)) o.AddRange(c.GetRange(i, e - i + 1)); // drops (max)
                    i = e + 1;
                }
            }
            var rest = new List<Tok>();
            for (; i < c.Count; i++)
            {
                // The IDENTITY seed and increment are skipped; SQL Server would number from the
                // seed by the increment, while here numbers come from SQLite's AUTOINCREMENT.
                if (c[i].IsWord("IDENTITY")) { identity = true; if (i + 1 < c.Count && c[i + 1].Is("(")) i = Close(c, i + 1); continue; }
                // COLLATE and the name after it are dropped, so a column's declared collation is
                // ignored; text types get NOCASE below instead.
                if (c[i].IsWord("COLLATE")) { i++; continue; }
                rest.Add(c[i]);
            }
            if (identity)
            {
                o[1] = new Tok(K.Word, "integer");
                if (o.Count > 2) o.RemoveRange(2, o.Count - 2);
                for (int k = 0; k + 1 < rest.Count; k++) if (rest[k].IsWord("PRIMARY") && rest[k + 1].IsWord("KEY")) { rest.RemoveRange(k, 2); if (k < rest.Count && (rest[k].IsWord("ASC") || rest[k].IsWord("DESC"))) rest.RemoveAt(k); break; }
                o.AddRange(Lex("PRIMARY KEY AUTOINCREMENT"));
            }
            o.AddRange(rest);
            if (type != null && textTypes.Contains(type)) o.AddRange(Lex("COLLATE NOCASE"));
            return o;
        }

        static bool IsConstraintWord(Tok t) => t.Kind == K.Word && (t.IsWord("NOT") || t.IsWord("NULL") || t.IsWord("PRIMARY") || t.IsWord("DEFAULT") || t.IsWord("CONSTRAINT") || t.IsWord("UNIQUE") || t.IsWord("CHECK") || t.IsWord("IDENTITY") || t.IsWord("REFERENCES"));

        static bool IsTableConstraint(List<Tok> item) => item[0].IsWord("CONSTRAINT") || item[0].IsWord("PRIMARY") || item[0].IsWord("UNIQUE") || item[0].IsWord("FOREIGN") || item[0].IsWord("CHECK");

        // CREATE TABLE name ( ... ) ON [PRIMARY] → SQLite.
        public static List<Tok> CreateTable(List<Tok> s)
        {
            s = StripStorage(s);
            int open = s.FindIndex(t => t.Is("("));
            if (open < 0) return s;
            int close = Close(s, open);
            var items = Items(s.GetRange(open + 1, close - open - 1));
            var cols = new List<List<Tok>>(); string idCol = null;
            foreach (var it in items.Where(x => !IsTableConstraint(x)))
            {
                cols.Add(Column(it, out bool id));
                if (id) idCol = it[0].Text;
            }
            foreach (var it in items.Where(IsTableConstraint))
            {
                var c = new List<Tok>(it);
                if (c[0].IsWord("CONSTRAINT")) c.RemoveRange(0, 2);
                // Table-level CHECK constraints are dropped, so rows SQL Server would reject are
                // stored here.
                if (c[0].IsWord("CHECK")) continue;
                if (c[0].IsWord("PRIMARY") && idCol != null)
                {
                    var keyCols = c.Where(t => t.IsIdent && !t.IsWord("PRIMARY") && !t.IsWord("KEY") && !t.IsWord("ASC") && !t.IsWord("DESC")).ToList();
                    if (keyCols.Count == 1 && keyCols[0].Text.Equals(idCol, StringComparison.OrdinalIgnoreCase)) continue;
                    // A PRIMARY KEY on columns other than the identity column is kept only as
                    // UNIQUE, unlike SQL Server, where it stays the primary key.
                    c.RemoveAt(1); c[0] = new Tok(K.Word, "UNIQUE");
                }
                cols.Add(c);
            }
            var o = s.GetRange(0, open + 1);
            for (int i = 0; i < cols.Count; i++) { if (i > 0) o.Add(new Tok(K.Op, ",")); o.AddRange(cols[i]); }
            o.Add(new Tok(K.Op, ")"));
            return o;
        }

        // Table SQL with a new DEFAULT on one column (used for ALTER TABLE ... ADD DEFAULT x FOR col).
        public static string WithDefault(string tableSql, string col, List<Tok> expr)
        {
            var s = Lex(tableSql);
            int open = s.FindIndex(t => t.Is("(")), close = Close(s, open);
            var items = Items(s.GetRange(open + 1, close - open - 1));
            bool found = false;
            foreach (var it in items)
            {
                if (IsTableConstraint(it) || !it[0].Text.Equals(col, StringComparison.OrdinalIgnoreCase)) continue;
                int d = it.FindIndex(t => t.IsWord("DEFAULT"));
                if (d >= 0)
                {
                    int e = d + 1;
                    if (e < it.Count && it[e].Is("(")) e = Close(it, e) + 1;
                    else { if (e < it.Count && (it[e].Is("-") || it[e].Is("+"))) e++; e++; }
                    it.RemoveRange(d, Math.Min(e, it.Count) - d);
                    if (d > 1 && it[d - 2].IsWord("CONSTRAINT")) it.RemoveRange(d - 2, 2);
                }
                int at = it.FindIndex(t => t.IsWord("COLLATE"));
                var def = new List<Tok> { new Tok(K.Word, "DEFAULT"), new Tok(K.Op, "(") };
                def.AddRange(expr); def.Add(new Tok(K.Op, ")"));
                it.InsertRange(at < 0 ? it.Count : at, def);
                found = true;
            }
            if (!found) throw new SqlError("Invalid column name '" + col + "'.", 207);
            var o = s.GetRange(0, open + 1);
            for (int i = 0; i < items.Count; i++) { if (i > 0) o.Add(new Tok(K.Op, ",")); o.AddRange(items[i]); }
            o.Add(new Tok(K.Op, ")"));
            return Render(o);
        }
    }

    class SqlError : Exception
    {
        public int Number;
        public SqlError(string m, int n = 50000) : base(m) { Number = n; }
    }
}
