// Part of the SQL Server stand-in: the statement engine (T-SQL subset over SQLite, one file per database).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.Catalog;

namespace SqlServerStandIn.Sql
{
    public sealed class SqlEngine : IEngine
    {
        readonly string dataFolder;
        readonly object gate = new object();
        readonly Dictionary<string, (string Path, string Name)> known = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        int spids = 50;

        public SqlEngine(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.dataFolder);
        }

        SessionState State(Session session)
        {
            lock (gate)
            {
                if (session.EngineState is SessionState st) return st;
                st = new SessionState(this, session, System.Threading.Interlocked.Increment(ref spids));
                session.EngineState = st;
                return st;
            }
        }

        public bool UseDatabase(Session session, string database)
        {
            var st = State(session);
            lock (st)
            {
                try { st.Use(database); session.Database = st.CurrentDb; return true; }
                catch (Exception) { return false; }
            }
        }

        public void ExecuteBatch(Session session, string sql, IList<Parameter> parameters, IResultSink sink)
        {
            var st = State(session);
            lock (st)
            {
                string before = st.CurrentDb;
                try
                {
                    new Runner(st, sink).RunBatch(sql, parameters);
                    // A parameterised batch is sp_executesql's dynamic SQL: a USE in it ends with it.
                    if (parameters != null && parameters.Count > 0) Revert(st, before, sink);
                }
                catch (TsqlError e) { sink.Error(e.Message, e.Number, e.State, e.Severity, Math.Max(1, e.Line)); }
                catch (Exception e) { sink.Error("The SQL Server stand-in failed on this batch: " + e.Message, 50000, 1, 16); }
                finally { session.Database = st.CurrentDb; }
            }
        }

        public int ExecuteProcedure(Session session, string name, IList<Parameter> parameters, IResultSink sink)
        {
            var st = State(session);
            lock (st)
            {
                try
                {
                    string[] parts;
                    try { parts = ParseName(name); }
                    catch (TsqlError) { sink.Error($"Could not find stored procedure '{name}'.", 2812, 62, 16); return -6; }
                    var runner = new Runner(st, sink);
                    if (parts[parts.Length - 1].Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        // sp_executesql by RPC: the statement, the parameter definitions, then the values.
                        var stmt = parameters.Count > 0 ? parameters[0].Value?.Value as string : null;
                        var defs = parameters.Count > 1 ? parameters[1].Value?.Value as string : null;
                        var rest = parameters.Skip(2).ToList();
                        var defList = defs == null ? null : Parser.ParseParamDefs(defs);
                        string before = st.CurrentDb;
                        runner.RunBatch(stmt, rest, defList);
                        Revert(st, before, sink);
                        return 0;
                    }
                    var args = parameters.Select(p => new ProcArg
                    {
                        Name = string.IsNullOrEmpty(p.Name) ? null : (p.Name.StartsWith("@") ? p.Name : "@" + p.Name),
                        Value = p.Value?.Value,
                        Type = p.Value == null ? TType.Null : TType.Of(p.Value.Type, p.Value.Length),
                        Output = p.IsOutput,
                        OutVar = p.IsOutput ? p.Name : null
                    }).ToList();
                    int rc;
                    try { rc = runner.CallProcedure(parts, name, args, 1); }
                    catch (TsqlError e) { sink.Error(e.Message, e.Number, e.State, e.Severity, Math.Max(1, e.Line)); return -6; }
                    catch (Exception e) { sink.Error("The SQL Server stand-in failed on this call: " + e.Message, 50000, 1, 16); return -6; }
                    for (int i = 0; i < parameters.Count; i++)
                        if (parameters[i].IsOutput && args[i].Returned)
                            parameters[i].Value = new SqlValue(args[i].Type.T, args[i].Value) { Length = args[i].Type.Len == 0 ? -1 : args[i].Type.Len };
                    return rc;
                }
                finally { session.Database = st.CurrentDb; }
            }
        }

        static void Revert(SessionState st, string db, IResultSink sink)
        {
            if (string.Equals(st.CurrentDb, db, StringComparison.Ordinal)) return;
            st.Use(db);
            sink.EnvDatabase(st.CurrentDb);
        }

        static string[] ParseName(string name)
        {
            var toks = Lexer.Lex(name);
            var parts = new List<string>();
            int i = 0;
            while (true)
            {
                if (toks[i].IsOp(".")) { parts.Add(""); i++; continue; }
                if (!toks[i].IsName) throw TsqlError.Syntax(toks[i]);
                parts.Add(toks[i].Text); i++;
                if (toks[i].Kind == Tk.EOF) break;
                if (!toks[i].IsOp(".")) throw TsqlError.Syntax(toks[i]);
                i++;
            }
            return parts.ToArray();
        }

        /// <summary>The file of a database (created with its base schema on first use) and its name as first created.</summary>
        internal (string Path, string Name) Database(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new TsqlError(911, 16, 1, "Database '' does not exist. Make sure that the name is entered correctly.");
            lock (gate)
            {
                if (known.TryGetValue(name, out var info)) return info;
                string file = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
                string path = Path.Combine(dataFolder, file + ".sqlite");
                var csb = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
                using (var c = new SqliteConnection(csb.ToString()))
                {
                    c.Open();
                    Functions.RegisterStatic(c);
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE name = 'sys.dbinfo'";
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                        {
                            using (var tx = c.BeginTransaction())
                            {
                                cmd.Transaction = tx;
                                foreach (var ddl in SsisdbSchema.Base(name).Concat(SessionState.IsSsisdb(name) ? SsisdbSchema.Ssisdb() : Enumerable.Empty<string>()))
                                {
                                    cmd.CommandText = ddl;
                                    cmd.ExecuteNonQuery();
                                }
                                tx.Commit();
                            }
                            cmd.Transaction = null;
                        }
                        cmd.CommandText = "SELECT name FROM \"sys.dbinfo\"";
                        info = (path, (string)cmd.ExecuteScalar());
                    }
                }
                known[name] = info;
                return info;
            }
        }
    }

    /// <summary>One client connection: its SQLite connection (databases attached by name), current database,
    /// transaction depth and open symmetric keys.</summary>
    sealed class SessionState
    {
        public readonly SqlEngine Engine;
        public readonly Session Session;
        public readonly SqliteConnection Conn;
        public readonly int Spid;
        public string CurrentDb = "master";
        public int TranCount, LastError, Seq;
        public long RowCount;
        public TsqlError PendingError;
        public readonly HashSet<string> OpenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SessionState(SqlEngine engine, Session session, int spid)
        {
            Engine = engine; Session = session; Spid = spid;
            Conn = new SqliteConnection("Data Source=:memory:;Pooling=False");
            Conn.Open();
            Functions.Register(Conn, this);
            Db.NonQuery(this, "PRAGMA busy_timeout = 10000", null);
            Db.NonQuery(this, "CREATE TEMP TABLE \"sys.openkeys\" (database_id int, database_name nvarchar(128), key_id int, key_name nvarchar(128) COLLATE NOCASE, key_guid uniqueidentifier, opened_date datetime, status bit)", null);
            if (!string.IsNullOrEmpty(session.Database)) Use(session.Database);
        }

        public static bool IsSsisdb(string db) => string.Equals(db, "SSISDB", StringComparison.OrdinalIgnoreCase);
        public string ServerName => string.IsNullOrEmpty(Session.ServerName) ? Environment.MachineName : Session.ServerName;
        public string Login => Session.Login ?? "";

        /// <summary>The SQLite schema name under which a database is attached (attaching it on first use).</summary>
        public string Alias(string db)
        {
            var (path, name) = Engine.Database(db);
            if (aliases.TryGetValue(name, out var a)) return a;
            a = "d" + aliases.Count + "_" + new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            // Attaching a database that this session has not used yet fails here while a
            // transaction is open. SQL Server instead lets a transaction go on to a further
            // database on the same server.
            if (TranCount > 0)
                throw new TsqlError(50000, 16, 1, $"Database '{name}' cannot be opened inside an open transaction by this stand-in.", false);
            Db.NonQuery(this, "ATTACH DATABASE $p0 AS " + Translator.Q(a), new List<object> { path });
            aliases[name] = a;
            return a;
        }

        public void Use(string db)
        {
            Alias(db);
            CurrentDb = Engine.Database(db).Name;
        }

        public void OpenKey(string key)
        {
            if (!OpenKeys.Add(key)) return;
            // The row always gets a fixed database_id of 5 and key_id of 256, and key_guid stays
            // null. SQL Server's sys.openkeys reports the real ids and GUID of the key and of its
            // database.
            Db.NonQuery(this, "INSERT INTO temp.\"sys.openkeys\" (database_id, database_name, key_id, key_name, opened_date, status) VALUES (5, $p0, 256, $p1, t_getdate(), 1)",
                new List<object> { CurrentDb, key });
        }

        public void CloseKey(string key)
        {
            OpenKeys.Remove(key);
            Db.NonQuery(this, "DELETE FROM temp.\"sys.openkeys\" WHERE key_name = $p0", new List<object> { key });
        }

        public void CloseAllKeys()
        {
            OpenKeys.Clear();
            Db.NonQuery(this, "DELETE FROM temp.\"sys.openkeys\"", null);
        }
    }

    /// <summary>Running SQL on a session's SQLite connection, with SQLite's errors told as SQL Server errors.</summary>
    static class Db
    {
        static SqliteCommand Command(SessionState st, string sql, List<object> ps)
        {
            var cmd = st.Conn.CreateCommand();
            cmd.CommandText = sql;
            if (ps != null)
                for (int i = 0; i < ps.Count; i++) cmd.Parameters.AddWithValue("$p" + i, ps[i] ?? DBNull.Value);
            return cmd;
        }

        static TsqlError Translate(SessionState st, SqliteException e)
        {
            if (st.PendingError != null) { var p = st.PendingError; st.PendingError = null; return p; }
            string m = e.Message;
            int q = m.IndexOf("'", StringComparison.Ordinal);
            string inner = q >= 0 && m.EndsWith("'") ? m.Substring(q + 1, m.Length - q - 2) : m;
            // Every SQLite UNIQUE failure gets the primary-key wording, with SQLite's own text in
            // brackets. SQL Server words unique-key violations differently and names the
            // constraint, the table and the duplicate value.
            if (inner.StartsWith("UNIQUE constraint failed", StringComparison.Ordinal) || inner.StartsWith("PRIMARY KEY", StringComparison.Ordinal))
                return new TsqlError(2627, 14, 1, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. (" + inner + ")", false);
            // The message always ends with "INSERT fails", even when an UPDATE hit the NULL, while
            // SQL Server names the failing statement. The table part is whatever SQLite puts
            // before the last dot of the column text, not a database-qualified name.
            if (inner.StartsWith("NOT NULL constraint failed: ", StringComparison.Ordinal))
            {
                string col = inner.Substring(28);
                return new TsqlError(515, 16, 2, $"Cannot insert the value NULL into column '{col.Substring(col.LastIndexOf('.') + 1)}', table '{col.Substring(0, Math.Max(0, col.LastIndexOf('.')))}'; column does not allow nulls. INSERT fails.", false);
            }
            return new TsqlError(50000, 16, 1, "The SQL Server stand-in could not run this statement: " + inner, true);
        }

        public static List<object[]> Query(SessionState st, string sql, List<object> ps)
        {
            st.PendingError = null;
            try
            {
                using (var cmd = Command(st, sql, ps))
                using (var r = cmd.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
            catch (SqliteException e) { throw Translate(st, e); }
        }

        public static int NonQuery(SessionState st, string sql, List<object> ps)
        {
            st.PendingError = null;
            try { using (var cmd = Command(st, sql, ps)) return cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw Translate(st, e); }
        }

        /// <summary>Columns and kind of a table or view, typed from the declared T-SQL types (and sys.coltypes where
        /// SQLite cannot keep the type: rowid keys, computed view columns).</summary>
        public static ObjInfo Describe(SessionState st, string alias, string fullName)
        {
            string sa = Translator.Q(alias);
            string master = alias == "temp" ? "sqlite_temp_master" : "sqlite_master";
            var found = Query(st, $"SELECT name, type FROM {sa}.{master} WHERE type IN ('table','view') AND name = $p0 COLLATE NOCASE", new List<object> { fullName });
            if (found.Count == 0) return null;
            string real = (string)found[0][0];
            int dot = real.IndexOf('.');
            var o = new ObjInfo
            {
                Sql = sa + "." + Translator.Q(real), DbAlias = alias, IsView = (string)found[0][1] == "view",
                Schema = dot < 0 ? "dbo" : real.Substring(0, dot), Table = dot < 0 ? real : real.Substring(dot + 1)
            };
            foreach (var row in Query(st, $"PRAGMA {sa}.table_info('{real.Replace("'", "''")}')", null))
                o.Cols.Add(new Col((string)row[1], TType.FromDecl(row[2] as string)));
            if (alias != "temp")
                foreach (var row in Query(st, $"SELECT col, type, is_identity FROM {sa}.\"sys.coltypes\" WHERE tbl = $p0 COLLATE NOCASE", new List<object> { real }))
                {
                    var c = o.Cols.FirstOrDefault(x => x.Name.Equals((string)row[0], StringComparison.OrdinalIgnoreCase));
                    if (c == null) continue;
                    c.Type = TType.FromDecl((string)row[1]) ?? c.Type;
                    c.Identity = row[2] != null && Convert.ToInt64(row[2]) != 0;
                }
            if (o.IsView) o.Upd = SsisdbSchema.Updatable(real);
            return o;
        }
    }
}
