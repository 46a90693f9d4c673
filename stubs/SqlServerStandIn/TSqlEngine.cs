// Stand-in for SQL Server, for the installer's tests and tries only: it is not SQL Server.
// Keeps each database in a SQLite file of the data folder (master holds sysdatabases) and runs
// the T-SQL that the installer and its module scripts send: IF [NOT] EXISTS / ELSE with BEGIN ...
// END blocks, several statements without separators, CREATE/DROP TABLE and PROCEDURE, EXEC, USE,
// CREATE DATABASE, and SELECT/INSERT/UPDATE/DELETE rewritten where T-SQL differs from SQLite
// (TOP, ISNULL, column = value select items, DELETE t FROM t AS x JOIN ..., db..table names).
// Anything else fails with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class TSqlEngine
    {
        readonly string folder;
        internal readonly object Gate = new object();
        // The names in master's sysdatabases, kept here so that resolving a name reads no file.
        readonly Dictionary<string, string> databases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal TSqlEngine(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            using (SqliteConnection c = Connect("master"))
            {
                Run(c, "CREATE TABLE IF NOT EXISTS sysdatabases (name TEXT NOT NULL COLLATE NOCASE PRIMARY KEY)");
                Run(c, "INSERT OR IGNORE INTO sysdatabases (name) VALUES ('master')");
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM sysdatabases", c))
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) databases[r.GetString(0)] = r.GetString(0);
            }
        }

        internal string FileOf(string name) { return Path.Combine(folder, name + ".db"); }

        internal SqliteConnection Connect(string name)
        {
            SqliteConnection c = new SqliteConnection("Data Source=" + FileOf(name) + ";Version=3;Pooling=False");
            c.Open();
            Run(c, "PRAGMA busy_timeout = 10000");
            Run(c, "CREATE TABLE IF NOT EXISTS __procedures (name TEXT NOT NULL COLLATE NOCASE PRIMARY KEY, params TEXT, body TEXT)");
            return c;
        }

        static void Run(SqliteConnection c, string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, c)) cmd.ExecuteNonQuery();
        }

        /// <summary>The database's name as it was created, or null when there is none.</summary>
        internal string DatabaseName(string name)
        {
            lock (databases)
            {
                string found;
                return databases.TryGetValue(name, out found) ? found : null;
            }
        }

        internal void CreateDatabase(string name)
        {
            if (DatabaseName(name) != null) throw new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", name));
            // Only letters, digits and underscores are taken in a database name here, while SQL
            // Server also accepts bracketed or quoted names with other characters.
            if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$")) throw new SqlError(102, 15, string.Format("Incorrect syntax near '{0}'.", name));
            Connect(name).Dispose();
            using (SqliteConnection c = Connect("master"))
            using (SqliteCommand cmd = new SqliteCommand("INSERT INTO sysdatabases (name) VALUES (@n)", c))
            {
                cmd.Parameters.AddWithValue("@n", name);
                cmd.ExecuteNonQuery();
            }
            lock (databases) databases[name] = name;
        }

        internal TSqlSession Open(string name) { return new TSqlSession(this, name); }

        /// <summary>Runs a T-SQL seed script, batch by batch (GO lines), starting in master.</summary>
        internal void Seed(string script)
        {
            using (TSqlSession s = Open("master"))
            {
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0) s.ExecuteBatch(batch, new Dictionary<string, object>(), null);
                }
            }
        }
    }

    enum K { Word, Quoted, Str, Num, Param, Sym }

    class Tok
    {
        internal K Kind;
        internal string Text;
        internal int End;
        internal string Up { get { return Kind == K.Word ? Text.ToUpperInvariant() : ""; } }
        internal bool Is(string s) { return Kind == K.Sym ? Text == s : Up == s; }
        internal bool IsName { get { return Kind == K.Word || Kind == K.Quoted; } }
        internal Tok(K kind, string text, int end) { Kind = kind; Text = text; End = end; }
        internal Tok(K kind, string text) : this(kind, text, 0) { }

        internal static List<Tok> Read(string s)
        {
            List<Tok> list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int e = s.IndexOf("*/", i + 2);
                    i = e < 0 ? s.Length : e + 2;
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    StringBuilder sb = new StringBuilder();
                    int j = i + 1;
                    while (true)
                    {
                        if (j >= s.Length) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '" + sb + "'.");
                        if (s[j] == close)
                        {
                            if (j + 1 < s.Length && s[j + 1] == close) { sb.Append(close); j += 2; continue; }
                            break;
                        }
                        sb.Append(s[j++]);
                    }
                    i = j + 1;
                    list.Add(new Tok(c == '\'' ? K.Str : K.Quoted, sb.ToString(), i));
                    continue;
                }
                int start = i;
                if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                    list.Add(new Tok(c == '@' ? K.Param : K.Word, s.Substring(start, i - start), i));
                    continue;
                }
                // Numbers are read as digits and dots only, so a 0x binary literal or an exponent
                // that SQL Server accepts is split into several tokens here.
                if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Tok(K.Num, s.Substring(start, i - start), i));
                    continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                int len = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? 2 : 1;
                i += len;
                list.Add(new Tok(K.Sym, s.Substring(start, len), i));
            }
            return list;
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case K.Quoted: return "\"" + Text.Replace("\"", "\"\"") + "\"";
                case K.Str: return "'" + Text.Replace("'", "''") + "'";
                default: return Text;
            }
        }
    }

    abstract class Stmt { }
    class SimpleStmt : Stmt { internal List<Tok> Toks; }
    class IfStmt : Stmt { internal List<Tok> Cond; internal Stmt Then, Else; }
    class BlockStmt : Stmt { internal List<Stmt> Body = new List<Stmt>(); }
    class ProcStmt : Stmt { internal string Name; internal List<Tok> Params; internal string Body; }

    /// <summary>Splits a batch into statements, with or without separators, into IF and BEGIN ... END trees.</summary>
    class Parser
    {
        static readonly HashSet<string> Starts = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "IF", "BEGIN", "END", "ELSE", "EXEC", "EXECUTE", "SET", "DECLARE", "PRINT", "RETURN", "USE", "ALTER", "TRUNCATE", "GRANT", "WHILE" };
        readonly List<Tok> t;
        readonly string text;
        int i;

        Parser(string text) { this.text = text; t = Tok.Read(text); }

        internal static List<Stmt> Parse(string text)
        {
            Parser p = new Parser(text);
            List<Stmt> list = new List<Stmt>();
            while (true)
            {
                p.SkipSemicolons();
                if (p.i >= p.t.Count) return list;
                list.Add(p.Statement());
            }
        }

        void SkipSemicolons() { while (i < t.Count && t[i].Is(";")) i++; }

        Tok Peek(int ahead) { return i + ahead < t.Count ? t[i + ahead] : new Tok(K.Sym, ""); }

        static SqlError Syntax(string near) { return new SqlError(102, 15, string.Format("Incorrect syntax near '{0}'.", near)); }

        Stmt Statement()
        {
            Tok k = t[i];
            if (k.Is("IF"))
            {
                i++;
                IfStmt s = new IfStmt { Cond = Until(new List<Tok> { k }) };
                if (s.Cond.Count == 0 || i >= t.Count) throw Syntax("IF");
                s.Then = Statement();
                SkipSemicolons();
                if (Peek(0).Is("ELSE"))
                {
                    i++;
                    if (i >= t.Count) throw Syntax("ELSE");
                    s.Else = Statement();
                }
                return s;
            }
            if (k.Is("BEGIN") && !Peek(1).Is("TRAN") && !Peek(1).Is("TRANSACTION"))
            {
                i++;
                BlockStmt b = new BlockStmt();
                while (true)
                {
                    SkipSemicolons();
                    if (i >= t.Count) throw Syntax("BEGIN");
                    if (t[i].Is("END")) { i++; return b; }
                    b.Body.Add(Statement());
                }
            }
            // CREATE PROCEDURE is accepted anywhere in a batch here, and its body takes the rest
            // of the batch text, while SQL Server requires it to be the first statement of its
            // batch.
            if (k.Is("CREATE") && (Peek(1).Is("PROCEDURE") || Peek(1).Is("PROC")))
            {
                i += 2;
                ProcStmt p = new ProcStmt { Name = Name(), Params = new List<Tok>() };
                while (i < t.Count && !t[i].Is("AS")) p.Params.Add(t[i++]);
                if (i >= t.Count) throw Syntax(p.Name);
                p.Body = text.Substring(t[i].End);
                i = t.Count;
                return p;
            }
            if (k.Is("ELSE") || k.Is("END")) throw Syntax(k.Text);
            i++;
            List<Tok> toks = Until(new List<Tok> { k });
            toks.Insert(0, k);
            return new SimpleStmt { Toks = toks };
        }

        /// <summary>A possibly qualified object name; only its last part is kept.</summary>
        internal string Name()
        {
            // Database and schema qualifiers are dropped, so db.dbo.name and name mean the same
            // object in the current database, whereas SQL Server looks in the named database.
            string name = null;
            while (i < t.Count && t[i].IsName)
            {
                name = t[i++].Text;
                if (!Peek(0).Is(".")) break;
                while (Peek(0).Is(".")) i++;
            }
            if (name == null) throw Syntax(Peek(0).Text);
            return name;
        }

        internal static string ObjectName(List<Tok> toks, ref int at)
        {
            Parser p = new Parser("") { i = at };
            p.t.AddRange(toks);
            string name = p.Name();
            at = p.i;
            return name;
        }

        /// <summary>Takes tokens into the statement until the next statement starts at depth 0.</summary>
        List<Tok> Until(List<Tok> s)
        {
            int depth = 0, cases = 0;
            string first = s[0].Up;
            bool seenSelect = false, seenSet = false;
            while (i < t.Count)
            {
                Tok k = t[i];
                if (k.Is("(")) depth++;
                else if (k.Is(")")) depth--;
                else if (k.Is("CASE")) cases++;
                else if (k.Is("END") && cases > 0) { cases--; s.Add(t[i++]); continue; }
                else if (k.Is(";") && depth == 0) break;
                if (depth == 0 && cases == 0 && Starts.Contains(k.Up) && s.Count > 0)
                {
                    string prev = s[s.Count - 1].Up;
                    bool part = false;
                    if (k.Up == "SELECT") part = prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS" || (first == "INSERT" && !seenSelect);
                    else if (k.Up == "SET") part = first == "UPDATE" && !seenSet;
                    else if (k.Up == "IF") part = prev == "TABLE" || prev == "PROCEDURE" || prev == "PROC" || prev == "VIEW";
                    else if (k.Up == "ELSE" && cases > 0) part = true;
                    if (!part) break;
                    if (k.Up == "SELECT") seenSelect = true;
                    if (k.Up == "SET") seenSet = true;
                }
                if (depth == 0 && k.Is("VALUES")) seenSelect = true;
                s.Add(t[i++]);
            }
            s.RemoveAt(0);
            return s;
        }
    }

    class TSqlSession : IDisposable
    {
        static readonly HashSet<string> SessionOptions = new HashSet<string> { "NOCOUNT", "ANSI_NULLS", "QUOTED_IDENTIFIER", "TEXTSIZE", "ANSI_WARNINGS", "ANSI_PADDING", "CONCAT_NULL_YIELDS_NULL", "ARITHABORT", "ANSI_NULL_DFLT_ON", "IMPLICIT_TRANSACTIONS", "CURSOR_CLOSE_ON_COMMIT", "DATEFORMAT", "DATEFIRST", "LANGUAGE", "XACT_ABORT", "LOCK_TIMEOUT", "TRANSACTION", "NUMERIC_ROUNDABORT" };
        static readonly HashSet<string> ListEnds = new HashSet<string> { "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "INTO", "EXCEPT", "INTERSECT" };
        readonly TSqlEngine engine;
        SqliteConnection conn;
        string database;
        HashSet<string> attached;

        internal TSqlSession(TSqlEngine engine, string database)
        {
            this.engine = engine;
            Use(database);
        }

        void Use(string name)
        {
            string found = engine.DatabaseName(name);
            if (found == null) throw new SqlError(911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            if (conn != null) conn.Dispose();
            conn = engine.Connect(found);
            database = found;
            attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public void Dispose() { conn.Dispose(); }

        internal void ExecuteBatch(string text, Dictionary<string, object> parameters, IResultSink sink)
        {
            lock (engine.Gate)
            {
                foreach (Stmt s in Parser.Parse(text)) Execute(s, parameters, sink);
            }
        }

        internal void ExecuteProcedure(string name, List<KeyValuePair<string, object>> args, IResultSink sink)
        {
            lock (engine.Gate) RunProcedure(name, args, sink);
        }

        void RunProcedure(string name, List<KeyValuePair<string, object>> args, IResultSink sink)
        {
            string[] stored = null;
            using (SqliteCommand cmd = new SqliteCommand("SELECT params, body FROM __procedures WHERE name = @n", conn))
            {
                cmd.Parameters.AddWithValue("@n", name);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    if (r.Read()) stored = new[] { r.GetString(0), r.GetString(1) };
            }
            if (stored == null) throw new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", name));
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<Tok> declared = Tok.Read(stored[0]);
            List<string> names = new List<string>();
            for (int i = 0; i < declared.Count; i++)
            {
                if (declared[i].Kind != K.Param) continue;
                names.Add(declared[i].Text);
                int at = i + 1;
                while (at < declared.Count && declared[at].Kind != K.Param && !declared[at].Is("=")) at++;
                if (at + 1 < declared.Count && declared[at].Is("=")) values[declared[i].Text] = Literal(declared[at + 1]);
            }
            for (int i = 0; i < args.Count; i++)
            {
                string key = args[i].Key.Length > 0 ? args[i].Key : i < names.Count ? names[i] : null;
                if (key == null || !names.Contains(key, StringComparer.OrdinalIgnoreCase))
                    throw new SqlError(8144, 16, string.Format("Procedure or function {0} has too many arguments specified.", name));
                values[key] = args[i].Value;
            }
            foreach (string n in names)
                if (!values.ContainsKey(n)) throw new SqlError(201, 16, string.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", name, n));
            foreach (Stmt s in Parser.Parse(stored[1])) Execute(s, values, sink);
        }

        static object Literal(Tok t)
        {
            if (t.Kind == K.Str) return t.Text;
            if (t.Kind == K.Num) return t.Text.Contains(".") ? (object)double.Parse(t.Text, System.Globalization.CultureInfo.InvariantCulture) : long.Parse(t.Text);
            if (t.Is("NULL")) return null;
            throw new SqlError(102, 15, string.Format("Incorrect syntax near '{0}'.", t.Text));
        }

        void Execute(Stmt s, Dictionary<string, object> p, IResultSink sink)
        {
            if (s is BlockStmt)
            {
                foreach (Stmt b in ((BlockStmt)s).Body) Execute(b, p, sink);
            }
            else if (s is IfStmt)
            {
                IfStmt f = (IfStmt)s;
                // The IF condition is run by SQLite inside SELECT CASE WHEN, so only conditions
                // SQLite understands after Translate work, whereas SQL Server evaluates any T-SQL
                // predicate.
                List<Tok> cond = new List<Tok> { new Tok(K.Word, "SELECT"), new Tok(K.Word, "CASE"), new Tok(K.Word, "WHEN"), new Tok(K.Sym, "(") };
                cond.AddRange(f.Cond);
                cond.AddRange(Tok.Read(") THEN 1 ELSE 0 END"));
                ResultSet rs = Query(cond, p);
                if (Convert.ToInt64(rs.Rows[0][0]) == 1) Execute(f.Then, p, sink);
                else if (f.Else != null) Execute(f.Else, p, sink);
            }
            else if (s is ProcStmt)
            {
                ProcStmt proc = (ProcStmt)s;
                using (SqliteCommand cmd = new SqliteCommand("INSERT INTO __procedures (name, params, body) VALUES (@n, @p, @b)", conn))
                {
                    cmd.Parameters.AddWithValue("@n", proc.Name);
                    cmd.Parameters.AddWithValue("@p", string.Join(" ", proc.Params.Select(x => x.ToString())));
                    cmd.Parameters.AddWithValue("@b", proc.Body);
                    try { cmd.ExecuteNonQuery(); }
                    catch (SqliteException) { throw new SqlError(2714, 16, string.Format("There is already an object named '{0}' in the database.", proc.Name)); }
                }
            }
            else Simple(((SimpleStmt)s).Toks, p, sink);
        }

        static SqlError Unsupported(List<Tok> t)
        {
            return new SqlError(50000, 16, "The SQL Server stand-in does not run this statement: " + string.Join(" ", t.Select(x => x.ToString())));
        }

        void Simple(List<Tok> t, Dictionary<string, object> p, IResultSink sink)
        {
            string first = t[0].Up, second = t.Count > 1 ? t[1].Up : "";
            int at = 1;
            // USE switches the SQLite file but adds no ENVCHANGE token to the reply, so the client
            // is not told of the new database as SQL Server would tell it.
            if (first == "USE" && t.Count == 2) { Use(t[1].Text); return; }
            if (first == "CREATE" && second == "DATABASE" && t.Count == 3) { engine.CreateDatabase(t[2].Text); return; }
            // These SET options are accepted and ignored; SET NOCOUNT ON in particular still
            // leaves row counts in the reply, where SQL Server leaves them out.
            if (first == "SET" && SessionOptions.Contains(second)) return;
            if (first == "DROP" && (second == "PROCEDURE" || second == "PROC"))
            {
                at = 2;
                bool ifExists = t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS");
                if (ifExists) at = 4;
                string name = Parser.ObjectName(t, ref at);
                if (at != t.Count) throw Unsupported(t);
                using (SqliteCommand cmd = new SqliteCommand("DELETE FROM __procedures WHERE name = @n", conn))
                {
                    cmd.Parameters.AddWithValue("@n", name);
                    if (cmd.ExecuteNonQuery() == 0 && !ifExists)
                        throw new SqlError(3701, 11, string.Format("Cannot drop the procedure '{0}', because it does not exist or you do not have permission.", name));
                }
                return;
            }
            // Arguments can only be literals or variables, each optionally named; the OUTPUT
            // keyword, which SQL Server supports, makes the statement unsupported here.
            if (first == "EXEC" || first == "EXECUTE")
            {
                string name = Parser.ObjectName(t, ref at);
                List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
                while (at < t.Count)
                {
                    string key = "";
                    if (t[at].Kind == K.Param && at + 1 < t.Count && t[at + 1].Is("=")) { key = t[at].Text; at += 2; }
                    if (at >= t.Count) throw Unsupported(t);
                    Tok v = t[at++];
                    args.Add(new KeyValuePair<string, object>(key, v.Kind == K.Param ? (p.ContainsKey(v.Text) ? p[v.Text] : null) : Literal(v)));
                    if (at < t.Count && !t[at++].Is(",")) throw Unsupported(t);
                }
                ExecuteProcedure(name, args, sink);
                return;
            }
            bool table = second == "TABLE" || second == "VIEW" || second == "INDEX" || second == "UNIQUE";
            // DECLARE, PRINT, WHILE, RETURN, ALTER, TRUNCATE and GRANT are split out by the parser
            // but fail here, although SQL Server runs them.
            if (!(first == "SELECT" || first == "INSERT" || first == "UPDATE" || first == "DELETE" || ((first == "CREATE" || first == "DROP") && table)))
                throw Unsupported(t);
            ResultSet rs = Query(t, p, sink == null ? null : (Action<int>)sink.Count);
            if (rs != null && sink != null) sink.Result(rs);
        }

        ResultSet Query(List<Tok> t, Dictionary<string, object> p, Action<int> count = null)
        {
            List<Tok> x = Translate(t);
            string sql = string.Join(" ", x.Select(k => k.ToString())).Replace(" . ", ".");
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    foreach (Tok k in x)
                        if (k.Kind == K.Param && !cmd.Parameters.Contains(k.Text))
                            cmd.Parameters.AddWithValue(k.Text, p.ContainsKey(k.Text) && p[k.Text] != null ? p[k.Text] : DBNull.Value);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.FieldCount == 0)
                        {
                            if (count != null && r.RecordsAffected >= 0 && !t[0].Is("CREATE") && !t[0].Is("DROP")) count(r.RecordsAffected);
                            return null;
                        }
                        ResultSet rs = new ResultSet { Columns = new string[r.FieldCount] };
                        for (int i = 0; i < r.FieldCount; i++) rs.Columns[i] = r.GetName(i);
                        while (r.Read())
                        {
                            object[] row = new object[r.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = r.GetValue(i);
                            rs.Rows.Add(row);
                        }
                        return rs;
                    }
                }
            }
            catch (SqliteException e)
            {
                Match m = Regex.Match(e.Message, @"no such table: (?:\w+\.)?(\S+)");
                if (m.Success) throw new SqlError(208, 16, string.Format("Invalid object name '{0}'.", m.Groups[1].Value));
                m = Regex.Match(e.Message, @"no such column: (\S+)");
                if (m.Success) throw new SqlError(207, 16, string.Format("Invalid column name '{0}'.", m.Groups[1].Value));
                m = Regex.Match(e.Message, @"table (\S+) already exists");
                if (m.Success) throw new SqlError(2714, 16, string.Format("There is already an object named '{0}' in the database.", m.Groups[1].Value));
                // SQLite errors other than a missing table, a missing column or an existing table
                // reach the client as error 50000 with SQLite's message, not SQL Server's own
                // number and text.
                throw new SqlError(50000, 16, e.Message.Replace(Environment.NewLine, " "));
            }
        }

        /// <summary>Rewrites the T-SQL forms that SQLite says otherwise.</summary>
        List<Tok> Translate(List<Tok> src)
        {
            List<Tok> t = new List<Tok>(src);
            // Names: dbo. and db..table, db.dbo.table; sysobjects as SQLite's own catalogue.
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsName && t[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count && t[i + 1].Is(".")) { t.RemoveRange(i, 2); i--; continue; }
                if (t[i].Is(".") && i + 1 < t.Count && t[i + 1].Is(".")) { t.RemoveAt(i + 1); i--; continue; }
                // sysobjects becomes sqlite_master, whose columns differ from those of SQL
                // Server's sysobjects, so a query on columns such as xtype or id fails here.
                if (t[i].IsName && t[i].Text.Equals("sysobjects", StringComparison.OrdinalIgnoreCase)) t[i] = new Tok(K.Word, "sqlite_master");
                else if (t[i].Is("ISNULL")) t[i] = new Tok(K.Word, "IFNULL");
                else if (t[i].Is("LEN")) t[i] = new Tok(K.Word, "LENGTH");
                else if (t[i].Is("GETDATE") && i + 2 < t.Count && t[i + 1].Is("(") && t[i + 2].Is(")")) { t[i] = new Tok(K.Word, "CURRENT_TIMESTAMP"); t.RemoveRange(i + 1, 2); }
            }
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (!t[i].IsName || !t[i + 1].Is(".") || (i > 0 && t[i - 1].Is("."))) continue;
                string db = engine.DatabaseName(t[i].Text);
                if (db == null) continue;
                if (db.Equals(database, StringComparison.OrdinalIgnoreCase)) { t[i] = new Tok(K.Word, "main"); continue; }
                if (!attached.Contains(db))
                {
                    using (SqliteCommand cmd = new SqliteCommand("ATTACH DATABASE @f AS \"" + db + "\"", conn))
                    {
                        cmd.Parameters.AddWithValue("@f", engine.FileOf(db));
                        cmd.ExecuteNonQuery();
                    }
                    attached.Add(db);
                }
                t[i] = new Tok(K.Quoted, db);
            }
            // DELETE t FROM t AS x ... becomes DELETE FROM t WHERE rowid IN (SELECT x.rowid FROM t AS x ...)
            if (t[0].Is("DELETE") && t.Count > 1 && !t[1].Is("FROM"))
            {
                if (t.Count > 2 && t[2].Is("FROM"))
                {
                    List<Tok> rest = t.GetRange(3, t.Count - 3);
                    Tok alias = t[1];
                    if (rest.Count > 2 && rest[1].Is("AS")) alias = rest[2];
                    else if (rest.Count > 1 && rest[1].Kind == K.Word && !new[] { "INNER", "JOIN", "LEFT", "WHERE", "CROSS" }.Contains(rest[1].Up)) alias = rest[1];
                    List<Tok> d = Tok.Read("DELETE FROM");
                    d.Add(t[1]);
                    d.AddRange(Tok.Read("WHERE rowid IN ( SELECT"));
                    d.Add(alias);
                    d.AddRange(Tok.Read(". rowid FROM"));
                    d.AddRange(rest);
                    d.Add(new Tok(K.Sym, ")"));
                    t = d;
                }
                else t.Insert(1, new Tok(K.Word, "FROM"));
            }
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("SELECT")) continue;
                int start = i + 1;
                // TOP n: dropped here, LIMIT n at the end of this SELECT
                if (start + 1 < t.Count && t[start].Is("TOP"))
                {
                    int len = t[start + 1].Is("(") ? 4 : 2;
                    Tok n = t[start + len / 2];
                    t.RemoveRange(start, len);
                    int end = ScopeEnd(t, start, false);
                    t.InsertRange(end, new[] { new Tok(K.Word, "LIMIT"), n });
                }
                if (start < t.Count && (t[start].Is("DISTINCT") || t[start].Is("ALL"))) start++;
                // column = value select items become value AS column
                int listEnd = ScopeEnd(t, start, true);
                List<Tok> items = new List<Tok>();
                int itemStart = start, depth = 0;
                for (int j = start; j <= listEnd; j++)
                {
                    if (j < listEnd && t[j].Is("(")) depth++;
                    else if (j < listEnd && t[j].Is(")")) depth--;
                    if (j < listEnd && !(depth == 0 && t[j].Is(","))) continue;
                    List<Tok> item = t.GetRange(itemStart, j - itemStart);
                    if (item.Count > 2 && item[0].IsName && item[1].Is("="))
                    {
                        List<Tok> moved = item.Skip(2).ToList();
                        moved.Add(new Tok(K.Word, "AS"));
                        moved.Add(item[0]);
                        item = moved;
                    }
                    items.AddRange(item);
                    if (j < listEnd) items.Add(t[j]);
                    itemStart = j + 1;
                }
                t.RemoveRange(start, listEnd - start);
                t.InsertRange(start, items);
            }
            return t;
        }

        /// <summary>Where the SELECT that starts at 'from' ends: its closing parenthesis or the end,
        /// or with listOnly the first clause word after its select list.</summary>
        static int ScopeEnd(List<Tok> t, int from, bool listOnly)
        {
            int depth = 0;
            for (int j = from; j < t.Count; j++)
            {
                if (t[j].Is("(")) depth++;
                else if (t[j].Is(")")) { if (depth == 0) return j; depth--; }
                else if (depth == 0 && listOnly && ListEnds.Contains(t[j].Up)) return j;
                else if (depth == 0 && !listOnly && (t[j].Is("UNION") || t[j].Is("EXCEPT") || t[j].Is("INTERSECT"))) return j;
            }
            return t.Count;
        }
    }
}
