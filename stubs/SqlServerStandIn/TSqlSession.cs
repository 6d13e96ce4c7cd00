// Stand-in for Microsoft SQL Server (README, "SQL Server stand-in"): turns the T-SQL forms the project sends into
// SQLite statements and runs them on one SQLite connection per client connection. The file is in WAL mode, so a
// reader never waits for another connection's open transaction. The catalog views SQL Server has (sysobjects,
// syscolumns, ...) are temp views over the SQLite schema. Every catalog name is this one file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One statement's answer: a result set (Names, declared Types, Rows) or a row count for Cmd.</summary>
    public class TSqlResult
    {
        public string[] Names, Types;
        public List<object[]> Rows;
        public ushort Cmd;
        public long Count;
    }

    public class TSqlSession : IDisposable
    {
        /// <summary>
        /// Object ids in these views are names (a key's is PK_ and the table name), where SQL
        /// Server's sysobjects and syscolumns use integer ids; sys.extended_properties stays empty,
        /// so no column description is ever found.
        /// </summary>
        const string catalog = @"pragma busy_timeout=30000; attach ':memory:' as sys;
create table sys.extended_properties(major_id, minor_id, name, value);
create temp view syscolumns as select id, name, colid, prec, isnullable, case t when 'integer' then 'int' else t end xtype,
 case t when 'integer' then 'int' else t end xusertype, cdefault, isidentity, ispk from (select m.name collate nocase id,
 p.name collate nocase name, p.cid + 1 colid, case when instr(p.type, '(') > 0 then cast(substr(p.type, instr(p.type, '(') + 1) as integer)
 else case lower(trim(p.type)) when 'bit' then 1 when 'tinyint' then 3 when 'smallint' then 5 when 'int' then 10 when 'integer' then 10
 when 'bigint' then 19 when 'real' then 24 when 'float' then 53 when 'money' then 19 when 'decimal' then 18 when 'numeric' then 18
 when 'date' then 10 when 'smalldatetime' then 16 when 'datetime' then 23 when 'char' then 1 when 'nchar' then 1 when 'varchar' then 1
 when 'nvarchar' then 1 else 0 end end prec, case when p.""notnull"" or p.pk > 0 then 0 else 1 end isnullable,
 lower(trim(case when instr(p.type, '(') > 0 then substr(p.type, 1, instr(p.type, '(') - 1) else p.type end)) t,
 case when p.dflt_value is null then 0 else m.name || '.' || p.name end cdefault,
 case when p.pk = 1 and lower(p.type) = 'integer' and (select count(*) from pragma_table_info(m.name) k where k.pk > 0) = 1 then 1 else 0 end isidentity,
 p.pk > 0 ispk from main.sqlite_master m join pragma_table_info(m.name) p where m.type = 'table' and m.name not like 'sqlite%');
create temp view sysobjects as select name collate nocase id, name collate nocase name, 'U' xtype, null parent_obj from main.sqlite_master
 where type = 'table' and name not like 'sqlite%' union all select distinct 'PK_' || id, 'PK_' || id, 'PK', id from syscolumns where ispk;
create temp view sysindexes as select name, 1 indid from sysobjects where xtype = 'PK';
create temp view sysindexkeys as select id, 1 indid, colid from syscolumns where ispk;
create temp view systypes as select distinct xtype name, xtype, xusertype from syscolumns;
create temp view syscomments as select m.name || '.' || p.name id, '(' || p.dflt_value || ')' text from main.sqlite_master m
 join pragma_table_info(m.name) p where m.type = 'table' and p.dflt_value is not null;";
        const string newId = "(lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))), 2) || '-' || "
            + "substr('89ab', 1 + abs(random()) % 4, 1) || substr(lower(hex(randomblob(2))), 2) || '-' || lower(hex(randomblob(6))))";
        static readonly string[] starts = { "select", "insert", "update", "delete", "if", "use", "create", "drop", "alter" };
        static readonly string[] stringTypes = { "char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier" };

        readonly SqliteConnection db;
        bool inTransaction;
        object scopeIdentity;

        public TSqlSession(string file)
        {
            db = new SqliteConnection("Data Source=" + file + ";Version=3;Journal Mode=WAL");// else Mono.Data.Sqlite sets DELETE
            db.Open();
            using (var cmd = new SqliteCommand(catalog, db)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// begin immediate takes SQLite's write lock at once, so another connection's Begin or
        /// write waits, up to busy_timeout's 30 s, until this one ends; SQL Server's BEGIN
        /// TRANSACTION takes no lock by itself.
        /// </summary>
        public void Begin() { Exec("begin immediate"); inTransaction = true; }
        public void Commit() { if (inTransaction) { inTransaction = false; Exec("commit"); } }
        public void Rollback()
        {
            if (!inTransaction) return;
            inTransaction = false;
            try { Exec("rollback"); } catch (SqliteException) { }// SQLite may have rolled back already
        }

        public void Dispose() { Rollback(); db.Dispose(); }

        void Exec(string sql) { using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery(); }

        /// <summary>
        /// Only five message texts map to SQL Server error numbers; any other failure gets 50000
        /// here, where SQL Server gives that error's own number.
        /// </summary>
        public static int ErrorNumber(Exception e)
        {
            string m = e.Message;
            return m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207 : m.Contains("UNIQUE constraint") ? 2627
                : m.Contains("NOT NULL constraint") ? 515 : m.Contains("Must declare") ? 137 : 50000;
        }

        /// <summary>Runs a batch: statements with or without ';' between them, each answered in turn.</summary>
        public void Run(string sql, IDictionary<string, object> prms, List<TSqlResult> results)
        {
            scopeIdentity = null;
            List<List<Tok>> statements = Split(Tokenize(sql));
            for (int i = 0; i < statements.Count; i++)
            {
                List<Tok> s = statements[i];
                // USE switches nothing here: every database name reaches this one file and the
                // statement yields only an empty answer, where SQL Server changes the connection's
                // database.
                string verb = s[0].Low;
                // A false condition skips just the one next statement; ELSE and BEGIN ... END
                // blocks, which SQL Server accepts, are not handled here.
                if (verb == "if")// if <condition> <one statement>
                {
                    List<Tok> cond = Rewrite(s.GetRange(1, s.Count - 1));
                    cond.Insert(0, new Tok("select case when", 'w'));
                    cond.Add(new Tok("then 1 else 0 end", 'w'));
                    using (SqliteCommand cmd = Command(cond, prms))
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) i++;
                }
                else if (verb == "use") results.Add(new TSqlResult());
                else Execute(s, prms, results);
            }
        }

        void Execute(List<Tok> s, IDictionary<string, object> prms, List<TSqlResult> results)
        {
            string verb = s[0].Low;
            if (verb == "create" && s.Count > 1 && s[1].Is("table")) s = CreateTable(s);
            List<Tok> t = Rewrite(s);
            using (SqliteCommand cmd = Command(t, prms))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    var res = new TSqlResult { Rows = new List<object[]>(), Names = new string[r.FieldCount], Types = new string[r.FieldCount] };
                    for (int i = 0; i < r.FieldCount; i++) { res.Names[i] = r.GetName(i); res.Types[i] = r.GetDataTypeName(i); }
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = Raw(r, i, res.Types[i]);
                        res.Rows.Add(row);
                    }
                    results.Add(res);
                    return;
                }
                ushort code = (ushort)(verb == "insert" ? 0xC3 : verb == "delete" ? 0xC4 : verb == "update" ? 0xC5 : 0);
                results.Add(new TSqlResult { Cmd = code, Count = code == 0 ? 0 : r.RecordsAffected });
            }
            // An insert into a table without such a key sets SCOPE_IDENTITY() to null here, where
            // SQL Server keeps the scope's last identity value.
            if (verb == "insert")// SCOPE_IDENTITY(): the new row's number when the table has an identity (INTEGER PRIMARY KEY)
            {
                Tok table = t[1].Is("into") ? t[2] : t[1];
                using (var cmd = new SqliteCommand("select case when sum(pk > 0) = 1 and sum(pk = 1 and lower(type) = 'integer') = 1 "
                    + "then last_insert_rowid() end from pragma_table_info(@t)", db))
                {
                    cmd.Parameters.Add(new SqliteParameter("@t", Unquote(table.Text)));
                    object id = cmd.ExecuteScalar();
                    scopeIdentity = id is DBNull ? null : id;
                }
            }
        }

        /// <summary>A value as SQLite stores it (integer, real, text, blob): the result column's type is applied to it
        /// as SQL Server would (TdsColumn), not by Mono.Data.Sqlite's reading of the declared type.</summary>
        static object Raw(SqliteDataReader r, int i, string decl)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            var text = new Func<int, object>[] { r.GetString, n => r.GetInt64(n), n => r.GetDouble(n) };
            var number = new Func<int, object>[] { n => r.GetInt64(n), n => r.GetDouble(n), r.GetString };
            bool isText = System.Text.RegularExpressions.Regex.IsMatch(decl ?? "", "char|text|date|time|unique|sysname", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (Func<int, object> get in isText ? text : number)
            {
                try { return get(i); }
                catch (InvalidCastException) { }
            }
            return r.GetValue(i);// a blob
        }

        static string Unquote(string name) { return name.StartsWith("\"") ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"") : name; }

        SqliteCommand Command(List<Tok> toks, IDictionary<string, object> prms)
        {
            var cmd = new SqliteCommand(string.Join(" ", toks.Select(t => t.Text)), db);
            foreach (Tok t in toks.Where(t => t.Kind == 'p').GroupBy(t => t.Low).Select(g => g.First()))
            {
                object v;
                if (prms == null || !prms.TryGetValue(t.Text, out v))
                    throw new InvalidOperationException(string.Format("Must declare the scalar variable \"{0}\".", t.Text));
                if (v is bool) v = (bool)v ? 1L : 0L;
                else if (v is Guid) v = v.ToString();
                else if (v is DateTime) v = ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                else if (v is decimal || v is float) v = Convert.ToDouble(v);
                else if (v is byte || v is short || v is int) v = Convert.ToInt64(v);
                cmd.Parameters.Add(new SqliteParameter(t.Text, v ?? DBNull.Value));
            }
            return cmd;
        }

        class Tok
        {
            public readonly string Text;
            public readonly char Kind;// w word, q quoted name, s string, n number, p @parameter, o other
            public Tok(string text, char kind) { Text = text; Kind = kind; }
            public string Low { get { return Text.ToLowerInvariant(); } }
            public bool Is(string word) { return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        }

        static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int st = i;
                if (char.IsWhiteSpace(c)) i++;
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') st = ++i;
                    for (i++; i < n && !(sql[i] == '\'' && (i + 1 >= n || sql[i + 1] != '\'')); ) i += sql[i] == '\'' ? 2 : 1;
                    i++;
                    list.Add(new Tok(sql.Substring(st, Math.Min(i, n) - st), 's'));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    for (i++; i < n; i++)
                    {
                        if (sql[i] == close && (i + 1 >= n || sql[i + 1] != close)) break;
                        if (sql[i] == close) i++;
                        sb.Append(sql[i]);
                    }
                    i++;
                    list.Add(new Tok("\"" + sb.ToString().Replace("\"", "\"\"") + "\"", 'q'));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    list.Add(new Tok(sql.Substring(st, i - st), 'n'));
                }
                else if (c == '@' || c == '#' || c == '_' || char.IsLetter(c))
                {
                    for (i++; i < n && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0); ) i++;
                    list.Add(new Tok(sql.Substring(st, i - st), c == '@' ? 'p' : 'w'));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    bool pair = two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||";
                    list.Add(new Tok(pair ? two : c.ToString(), 'o'));
                    i += pair ? 2 : 1;
                }
            }
            return list;
        }

        static int Match(List<Tok> t, int open)
        {
            for (int i = open, d = 0; i < t.Count; i++)
            {
                if (t[i].Text == "(") d++;
                else if (t[i].Text == ")" && --d == 0) return i;
            }
            throw new InvalidOperationException("Incorrect syntax: missing ')'.");
        }

        /// <summary>Statements begin at a keyword outside parentheses (T-SQL needs no ';'); a select after union or
        /// inside "insert ... select" belongs to the statement before it.</summary>
        static List<List<Tok>> Split(List<Tok> toks)
        {
            var list = new List<List<Tok>>();
            List<Tok> cur = null;
            int depth = 0;
            foreach (Tok t in toks)
            {
                if (t.Text == "(") depth++;
                else if (t.Text == ")") depth--;
                if (t.Text == ";" && depth == 0) { cur = null; continue; }
                bool start = depth == 0 && t.Kind == 'w' && starts.Contains(t.Low);
                if (start && cur != null && t.Is("select"))
                {
                    Tok prev = cur[cur.Count - 1];
                    if (prev.Is("union") || prev.Is("all") || prev.Is("except") || prev.Is("intersect")
                        || (cur[0].Is("insert") && !cur.Any(x => x.Is("values")))) start = false;
                }
                if (start || cur == null) list.Add(cur = new List<Tok>());
                cur.Add(t);
            }
            return list;
        }

        /// <summary>T-SQL to SQLite: with(nolock), db..name and dbo.name, ISNULL, CONVERT, GETDATE, NEWID, SCOPE_IDENTITY,
        /// OBJECT_ID, COLUMNPROPERTY(..,'isIdentity'), TOP n (to LIMIT), '+' next to a string literal (to ||).</summary>
        List<Tok> Rewrite(List<Tok> s)
        {
            var o = new List<Tok>();
            for (int i = 0; i < s.Count; i++)
            {
                Tok t = s[i];
                bool call = t.Kind == 'w' && i + 1 < s.Count && s[i + 1].Text == "(";
                if (t.Is("with") && i + 3 < s.Count && s[i + 1].Text == "(" && s[i + 2].Is("nolock")) { i += 3; continue; }
                if ((t.Kind == 'w' || t.Kind == 'q') && i + 2 < s.Count && s[i + 1].Text == "." && s[i + 2].Text == ".") { i += 2; continue; }
                if ((t.Is("dbo") || t.Text == "\"dbo\"") && i + 1 < s.Count && s[i + 1].Text == ".") { i++; continue; }
                if (!call || !new[] { "isnull", "convert", "getdate", "newid", "scope_identity", "object_id", "columnproperty" }.Contains(t.Low))
                {
                    o.Add(t);
                    continue;
                }
                int end = Match(s, i + 1);
                var args = new List<List<Tok>>();
                for (int k = i + 2, a = k; k <= end; k++)
                {
                    if (s[k].Text == "(") k = Match(s, k);
                    else if (s[k].Text == "," || k == end) { if (k > a) args.Add(Rewrite(s.GetRange(a, k - a))); a = k + 1; }
                }
                switch (t.Low)
                {
                    case "isnull": o.Add(new Tok("ifnull (", 'o')); Join(o, args); break;
                    // A third argument, the style, is ignored, so the value is cast as it is,
                    // where SQL Server formats it by that style.
                    case "convert": o.Add(new Tok("cast (", 'o')); o.AddRange(args[1]); o.Add(new Tok("as", 'w')); o.AddRange(args[0]); o.Add(new Tok(")", 'o')); break;
                    case "getdate": o.Add(new Tok("(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))", 'w')); break;
                    case "newid": o.Add(new Tok(newId, 'w')); break;
                    case "scope_identity": o.Add(new Tok(scopeIdentity == null ? "null" : Convert.ToString(scopeIdentity, CultureInfo.InvariantCulture), 'n')); break;
                    // OBJECT_ID gives the object's name here, or null, where SQL Server gives an
                    // integer id; any second argument is not read.
                    case "object_id":
                        o.Add(new Tok("(select name from main.sqlite_master where type in ('table', 'view') and name = ", 'w'));
                        o.AddRange(args[0]); o.Add(new Tok("collate nocase)", 'w'));
                        break;
                    // COLUMNPROPERTY always answers isIdentity here, whatever property is named,
                    // where SQL Server answers the property asked for.
                    default:
                        o.Add(new Tok("(select isidentity from syscolumns where id =", 'w')); o.AddRange(args[0]);
                        o.Add(new Tok("and name =", 'w')); o.AddRange(args[1]); o.Add(new Tok(")", 'o'));
                        break;
                }
                i = end;
            }
            for (int i = 1; i < o.Count; i++)
            {
                if (o[i].Is("top") && (o[i - 1].Is("select") || o[i - 1].Is("distinct")))
                {
                    int e = o[i + 1].Text == "(" ? Match(o, i + 1) : i + 1;
                    List<Tok> n = o.GetRange(i + 1, e - i);
                    o.RemoveRange(i, e - i + 1);
                    int p = i, d = 0;// the end of this select: its closing parenthesis or the statement's end
                    for (; p < o.Count; p++)
                    {
                        if (o[p].Text == "(") d++;
                        else if (o[p].Text == ")" && d-- == 0) break;
                    }
                    o.Insert(p, new Tok("limit", 'w'));
                    o.InsertRange(p + 1, n);
                }
                if (o[i].Text == "+" && i + 1 < o.Count && (o[i - 1].Kind == 's' || o[i + 1].Kind == 's' || (i > 1 && o[i - 2].Text == "||")))
                    o[i] = new Tok("||", 'o');
            }
            return o;
        }

        static void Join(List<Tok> o, List<List<Tok>> args)
        {
            for (int k = 0; k < args.Count; k++) { if (k > 0) o.Add(new Tok(",", 'o')); o.AddRange(args[k]); }
            o.Add(new Tok(")", 'o'));
        }

        /// <summary>create table: "int identity(1,1)" becomes INTEGER (SQLite numbers such a primary key itself;
        /// AUTOINCREMENT where it is one, so that as in SQL Server a deleted row's number is not given again), (max)
        /// becomes (-1) as SQL Server's catalog shows it, text columns compare without case as SQL Server's default
        /// collation does, [non]clustered is dropped.</summary>
        static List<Tok> CreateTable(List<Tok> s)
        {
            List<Tok> o = s.Where(t => !t.Is("clustered") && !t.Is("nonclustered")).ToList();
            int open = o.FindIndex(t => t.Text == "("), close = Match(o, open);
            var res = o.GetRange(0, open + 1);
            for (int i = open + 1, a = i; i <= close; i++)
            {
                if (o[i].Text == "(") i = Match(o, i);
                else if (o[i].Text == "," || i == close)
                {
                    List<Tok> d = o.GetRange(a, i - a);
                    if (d.Count > 1 && !new[] { "constraint", "primary", "unique", "foreign", "check" }.Contains(d[0].Low))
                    {
                        int typeEnd = d.Count > 2 && d[2].Text == "(" ? Match(d, 2) + 1 : 2;
                        for (int k = 2; k < typeEnd; k++) if (d[k].Is("max")) d[k] = new Tok("-1", 'n');
                        int id = d.FindIndex(t => t.Is("identity"));
                        if (id > 0)
                        {
                            d.RemoveRange(id, (id + 1 < d.Count && d[id + 1].Text == "(" ? Match(d, id + 1) : id) - id + 1);
                            d.RemoveRange(1, typeEnd - 1);
                            d.Insert(1, new Tok("integer", 'w'));
                            int key = d.FindIndex(t => t.Is("key"));
                            if (key > 0) d.Insert(key + 1, new Tok("autoincrement", 'w'));
                        }
                        else if (stringTypes.Contains(d[1].Low)) d.InsertRange(typeEnd, new[] { new Tok("collate nocase", 'w') });
                    }
                    res.AddRange(d);
                    res.Add(o[i]);
                    a = i + 1;
                }
            }
            res.AddRange(o.Skip(close + 1));
            return res;
        }
    }
}
