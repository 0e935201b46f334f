// Part of the SQL Server stand-in: runs one T-SQL batch (statements, variables, errors as SQL Server reports them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.Catalog;

namespace SqlServerStandIn.Sql
{
    sealed class Variable { public string Name; public TType Type; public object Value; }
    sealed class TableVar { public string Name, Sql; public List<Col> Cols; }

    sealed class ReturnSignal : Exception { }
    sealed class BatchAbort : Exception { }

    sealed class Runner : ITranslateContext
    {
        readonly SessionState st;
        readonly IResultSink sink;
        readonly Runner parent;
        readonly Dictionary<string, Variable> vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, TableVar> tvars = new Dictionary<string, TableVar>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, ObjInfo> objCache = new Dictionary<string, ObjInfo>(StringComparer.OrdinalIgnoreCase);
        int tryDepth;
        TsqlError currentError;

        public Runner(SessionState state, IResultSink resultSink, Runner parentRunner = null)
        { st = state; sink = resultSink; parent = parentRunner; currentError = parentRunner?.currentError; }

        bool InTry => tryDepth > 0 || (parent != null && parent.InTry);
        public SessionState State => st;
        public IResultSink Sink => sink;

        // ---------------- batches ----------------

        /// <summary>Runs a batch. Parameters (sp_executesql's) are declared variables of the batch.</summary>
        public void RunBatch(string sql, IList<Parameter> ps, List<(string Name, TType Type, bool Output)> defs = null)
        {
            List<Stmt> stmts;
            var names = new List<string>();
            if (defs != null) names.AddRange(defs.Select(d => d.Name));
            else if (ps != null) names.AddRange(ps.Select(x => x.Name));
            try { stmts = Parser.ParseBatch(sql ?? "", names); }
            catch (TsqlError e)
            {
                if (parent != null && parent.InTry) throw;
                Report(e); return;
            }
            if (defs != null)
                foreach (var d in defs) vars[d.Name] = new Variable { Name = d.Name, Type = d.Type };
            if (ps != null)
                foreach (var p in ps)
                {
                    var t = p.Value == null ? TType.NVarCharMax : TType.Of(p.Value.Type, p.Value.Length);
                    if (vars.TryGetValue(p.Name, out var v)) Assign(v, p.Value?.Value, t);
                    else vars[p.Name] = new Variable { Name = p.Name, Type = t, Value = p.Value?.Value };
                }
            string dbBefore = st.CurrentDb;
            try
            {
                try { Predeclare(stmts); }
                catch (TsqlError e) { if (InTry) throw; Report(e); return; }
                foreach (var s in stmts) Exec(s);
            }
            catch (ReturnSignal) { }
            catch (BatchAbort) { if (parent != null) throw; }
            finally
            {
                DropTableVars();
                if (parent != null && !string.Equals(dbBefore, st.CurrentDb, StringComparison.Ordinal)) st.Use(dbBefore);
            }
            if (ps != null)
                foreach (var p in ps.Where(x => x.IsOutput))
                    if (vars.TryGetValue(p.Name, out var v))
                    {
                        p.Value = new SqlValue(v.Type.T == SqlType.SqlVariant ? SqlType.SqlVariant : v.Type.T, v.Value) { Length = v.Type.Len == 0 ? -1 : v.Type.Len };
                    }
        }

        /// <summary>Variables are batch-wide in T-SQL: every DECLARE in the text exists from the start (NULL until assigned).</summary>
        void Predeclare(IEnumerable<Stmt> stmts)
        {
            // Every DECLARE in the batch takes effect before the first statement here, even one
            // placed after a use of its variable, and a repeated DECLARE of one name silently
            // replaces the earlier one. SQL Server instead reports error 137 for a use ahead of
            // the DECLARE and error 134 for a name declared twice in a batch.
            foreach (var s in stmts)
                switch (s)
                {
                    case DeclareStmt d:
                        foreach (var v in d.Vars)
                        {
                            if (v.TableCols != null) CreateTableVar(v);
                            else vars[v.Name] = new Variable { Name = v.Name, Type = v.Type };
                        }
                        break;
                    case BlockStmt b: Predeclare(b.Body); break;
                    case IfStmt i: Predeclare(new[] { i.Then }); if (i.Else != null) Predeclare(new[] { i.Else }); break;
                    case TryStmt t: Predeclare(t.Try.Body); Predeclare(t.Catch.Body); break;
                }
        }

        void CreateTableVar(DeclVar v)
        {
            string sqlName = "tv" + (++st.Seq) + "_" + v.Name.TrimStart('@');
            var cols = v.TableCols.Select(c => new Col(c.Name, c.Type)).ToList();
            string ddl = "CREATE TEMP TABLE " + Translator.Q(sqlName) + " (" +
                string.Join(", ", v.TableCols.Select(c => Translator.Q(c.Name) + " " + c.Type.Ddl + (c.Type.IsString ? " COLLATE NOCASE" : ""))) + ")";
            // A table variable lives here as a SQLite temp table, which takes part in the
            // connection's transaction, so a ROLLBACK undoes rows written to it inside that
            // transaction; in SQL Server a table variable's data is not affected by a rollback.
            Db.NonQuery(st, ddl, null);
            tvars[v.Name] = new TableVar { Name = v.Name, Sql = "temp." + Translator.Q(sqlName), Cols = cols };
        }

        void DropTableVars()
        {
            foreach (var t in tvars.Values)
                try { Db.NonQuery(st, "DROP TABLE IF EXISTS " + t.Sql, null); } catch (TsqlError) { }
            tvars.Clear();
        }

        void Report(TsqlError e)
        {
            if (e.Severity <= 10) sink.Info(e.Message, e.Number, e.State, e.Severity, Math.Max(1, e.Line));
            else { st.LastError = e.Number; sink.Error(e.Message, e.Number, e.State, e.Severity, Math.Max(1, e.Line)); }
        }

        void Exec(Stmt s)
        {
            TsqlError err;
            try { ExecCore(s); return; }
            catch (TsqlError e) { err = e; }
            catch (Exception e) when (!(e is ReturnSignal || e is BatchAbort))
            { err = new TsqlError(50000, 16, 1, "The SQL Server stand-in failed on this statement: " + e.Message, true); }
            if (err.Line == 0) err.Line = s.Line;
            if (InTry) throw err;
            Report(err);
            if (err.AbortsBatch) throw new BatchAbort();
        }

        void ExecCore(Stmt s)
        {
            switch (s)
            {
                case SelectStmt sel: ExecSelect(sel); break;
                case DeclareStmt d:
                    foreach (var v in d.Vars)
                        if (v.Init != null) { var (val, t) = Eval(v.Init); Assign(vars[v.Name], val, t); }
                    break;
                case SetVarStmt sv:
                    {
                        var v = GetVar(sv.Var, sv.Line);
                        Expr e = sv.Op == "=" ? sv.E : new Binary { Op = sv.Op.Substring(0, 1), L = new VarRef { Name = sv.Var }, R = sv.E, Line = sv.Line };
                        var (val, t) = Eval(e);
                        Assign(v, val, t);
                        break;
                    }
                // SET options are accepted and then ignored in this stub, so settings such as
                // NOCOUNT, XACT_ABORT or IDENTITY_INSERT change nothing here, unlike SQL Server,
                // where they change row-count messages, error handling and identity inserts.
                case SetOptionStmt _: break;
                case IfStmt i:
                    if (Cond(i.Cond)) Exec(i.Then);
                    else if (i.Else != null) Exec(i.Else);
                    break;
                case BlockStmt b: foreach (var x in b.Body) Exec(x); break;
                case TryStmt t: ExecTry(t); break;
                case PrintStmt p:
                    {
                        var (val, t) = Eval(p.E);
                        if (t.T == SqlType.SqlVariant && !t.IsNullType)
                            throw new TsqlError(257, 16, 3, "Implicit conversion from data type sql_variant to nvarchar is not allowed. Use the CONVERT function to run this query.", false);
                        string msg = val == null ? "" : (string)Conv.To(val, t, TType.NVarCharMax);
                        sink.Info(msg, 0, 1, 0, Math.Max(1, s.Line));
                        break;
                    }
                case RaiseStmt r: ExecRaise(r); break;
                case ReturnStmt _: throw new ReturnSignal();
                case UseStmt u:
                    st.Use(u.Db);
                    sink.EnvDatabase(st.CurrentDb);
                    break;
                case TranStmt tr: ExecTran(tr); break;
                case ExecStrStmt es:
                    {
                        var (val, t) = Eval(es.E);
                        new Runner(st, sink, this).RunBatch(val == null ? "" : (string)Conv.To(val, t, TType.NVarCharMax), null);
                        break;
                    }
                case ExecProcStmt ep: ExecProc(ep); break;
                case InsertStmt ins: ExecInsert(ins); break;
                case UpdateStmt up: ExecUpdate(up); break;
                case DeleteStmt del: ExecDelete(del); break;
                case KeyStmt k: ExecKey(k); break;
                case CreateTableStmt ct: Ddl.CreateTable(this, ct); objCache.Clear(); break;
                case DropTableStmt dt: Ddl.DropTable(this, dt); objCache.Clear(); break;
                case TruncateStmt tt: { var o = ResolveObject(tt.Name, tt.Line); Db.NonQuery(st, "DELETE FROM " + o.Sql, null); break; }
                case CreateSchemaStmt cs: Ddl.CreateSchema(this, cs); break;
                default: throw new TsqlError(102, 15, 1, "Incorrect syntax near the statement.", true, s.Line);
            }
        }

        void ExecTry(TryStmt t)
        {
            TsqlError caught = null;
            tryDepth++;
            try { foreach (var x in t.Try.Body) Exec(x); }
            catch (TsqlError e) { caught = e; }
            finally { tryDepth--; }
            if (caught == null) return;
            var prev = currentError;
            currentError = caught;
            try { foreach (var x in t.Catch.Body) Exec(x); }
            finally { currentError = prev; }
        }

        // ---------------- expressions ----------------

        public (object Value, TType Type) Eval(Expr e)
        {
            if (e is Lit l) return (l.Value, l.Type);
            if (e is VarRef v && !v.Name.StartsWith("@@", StringComparison.Ordinal)) { var x = GetVar(v.Name, v.Line); return (x.Value, x.Type); }
            var tr = new Translator(this);
            var f = tr.TE(e, null);
            if (f.Type.IsBool) throw new TsqlError(4145, 15, 1, "An expression of non-boolean type specified in a context where a condition is expected.", true, e.Line);
            var rows = Db.Query(st, "SELECT " + f.Sql, tr.Params);
            return (Conv.FromStore(rows[0][0], f.Type), f.Type.IsNullType ? TType.Int : f.Type);
        }

        bool Cond(Expr e)
        {
            var tr = new Translator(this);
            var f = tr.Cond(e, null);
            var rows = Db.Query(st, "SELECT CASE WHEN " + f.Sql + " THEN 1 ELSE 0 END", tr.Params);
            return Convert.ToInt64(rows[0][0]) == 1;
        }

        void Assign(Variable v, object value, TType src) => v.Value = Conv.To(value, src, v.Type);

        static int ToInt(object v, TType t) => v == null ? 0 : Convert.ToInt32(Conv.To(v, t, TType.Int));

        // ---------------- statements ----------------

        void ExecSelect(SelectStmt s)
        {
            var tr = new Translator(this);
            if (s.Q is SelectCore core && core.Items.Any(i => i.AssignVar != null))
            {
                if (core.Items.Any(i => i.AssignVar == null))
                    throw new TsqlError(141, 15, 1, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", true, s.Line);
                var aq = tr.TQuery(core, null);
                var arows = Db.Query(st, aq.Sql + tr.OrderBy(aq, core, s.OrderBy), tr.Params);
                foreach (var row in arows)
                    for (int i = 0; i < core.Items.Count; i++)
                        Assign(GetVar(core.Items[i].AssignVar, s.Line), Conv.FromStore(row[i], aq.Cols[i].Type), aq.Cols[i].Type);
                st.RowCount = arows.Count;
                return;
            }
            var qr = tr.TQuery(s.Q, null);
            string sql = qr.Sql + tr.OrderBy(qr, s.Q, s.OrderBy);
            if (s.Q is SelectCore c2 && c2.Top != null)
            {
                var (tv, tt) = Eval(c2.Top);
                sql += " LIMIT " + ToInt(tv, tt).ToString(CultureInfo.InvariantCulture);
            }
            var rows = Db.Query(st, sql, tr.Params);
            var rs = new ResultSet();
            foreach (var c in qr.Cols)
            {
                var t = c.Type.IsNullType ? TType.Int : c.Type;
                rs.Columns.Add(new Column(c.Name ?? "", t.T, t.Len == 0 ? -1 : t.Len));
            }
            foreach (var row in rows)
            {
                var r = new object[row.Length];
                for (int i = 0; i < row.Length; i++) r[i] = Conv.FromStore(row[i], qr.Cols[i].Type.IsNullType ? TType.Int : qr.Cols[i].Type);
                rs.Rows.Add(r);
            }
            st.RowCount = rows.Count;
            sink.Rows(rs);
        }

        void ExecRaise(RaiseStmt r)
        {
            var (mv, mt) = Eval(r.Msg);
            var (sevv, sevt) = Eval(r.Severity);
            int sev = ToInt(sevv, sevt);
            var (sv, stt) = Eval(r.State);
            int state = ToInt(sv, stt);
            var args = r.Args.Select(Eval).ToList();
            int number; string text;
            if (mv != null && mt.IsInteger)
            {
                number = ToInt(mv, mt);
                text = Messages.Text(number);
                if (text == null)
                {
                    if (number < 13000 || number == 50000)
                        throw new TsqlError(2732, 16, 1, $"Error number {number} is invalid. The number must be from 13000 through 2147483647 and it cannot be 50000.", false, r.Line);
                    throw new TsqlError(18054, 16, 1, $"Error {number}, severity {sev}, state {state} was raised, but no message with that error number was found in sys.messages. If error is larger than 50000, make sure the user-defined message is added using sp_addmessage.", false, r.Line);
                }
            }
            else { number = 50000; text = mv == null ? "" : (string)Conv.To(mv, mt, TType.NVarCharMax); }
            text = Printf(text, args);
            if (text.Length > 2047) text = text.Substring(0, 2044) + "...";
            if (sev < 0) sev = 0;
            if (sev > 25) sev = 25;
            if (state < 0 || state > 255) state = 1;
            // Severity 19 to 25 is raised here as an ordinary error, unlike SQL Server, which
            // accepts it only from a sysadmin using WITH LOG (error 2754 otherwise) and ends the
            // connection at severity 20 and above.
            var err = new TsqlError(number, (byte)sev, (byte)state, text, false, r.Line);
            if (sev <= 10) { Report(err); return; }
            throw err;
        }

        static readonly Regex Fmt = new Regex(@"%([-+ 0#]*)(\d+|\*)?(?:\.(\d+|\*))?(?:h|l)?([diosuxX%])");

        static string Printf(string text, List<(object Value, TType Type)> args)
        {
            int k = 0;
            return Fmt.Replace(text, m =>
            {
                if (m.Groups[4].Value == "%") return "%";
                // An asterisk width or precision uses up its argument here without being applied,
                // unlike SQL Server's RAISERROR, which takes that argument as the width or
                // precision.
                if (m.Groups[2].Value == "*") k++;
                if (m.Groups[3].Value == "*") k++;
                if (k >= args.Count) return "(null)";
                var (v, t) = args[k++];
                if (v == null) return "(null)";
                string s;
                switch (m.Groups[4].Value)
                {
                    case "d": case "i": case "u": s = Convert.ToInt64(Conv.To(v, t, TType.BigInt)).ToString(CultureInfo.InvariantCulture); break;
                    case "x": s = Convert.ToInt64(Conv.To(v, t, TType.BigInt)).ToString("x"); break;
                    case "X": s = Convert.ToInt64(Conv.To(v, t, TType.BigInt)).ToString("X"); break;
                    case "o": s = Convert.ToString(Convert.ToInt64(Conv.To(v, t, TType.BigInt)), 8); break;
                    default: s = (string)Conv.To(v, t, TType.NVarCharMax); break;
                }
                if (m.Groups[3].Success && m.Groups[3].Value != "*" && m.Groups[4].Value == "s" && int.TryParse(m.Groups[3].Value, out int prec) && s.Length > prec) s = s.Substring(0, prec);
                if (m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out int w))
                    s = m.Groups[1].Value.Contains("-") ? s.PadRight(w) : s.PadLeft(w, m.Groups[1].Value.Contains("0") ? '0' : ' ');
                return s;
            });
        }

        void ExecTran(TranStmt t)
        {
            switch (t.Kind)
            {
                case "BEGIN":
                    if (st.TranCount == 0) Db.NonQuery(st, "BEGIN", null);
                    st.TranCount++;
                    break;
                case "COMMIT":
                    if (st.TranCount == 0) throw new TsqlError(3902, 16, 1, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", false);
                    if (--st.TranCount == 0) Db.NonQuery(st, "COMMIT", null);
                    break;
                default:
                    if (st.TranCount == 0) throw new TsqlError(3903, 16, 1, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", false);
                    st.TranCount = 0;
                    Db.NonQuery(st, "ROLLBACK", null);
                    break;
            }
        }

        void ExecProc(ExecProcStmt ep)
        {
            var args = new List<ProcArg>();
            foreach (var a in ep.Args)
            {
                if (a.Default) { args.Add(new ProcArg { Name = a.Name, IsDefault = true }); continue; }
                var (v, t) = Eval(a.E);
                args.Add(new ProcArg { Name = a.Name, Value = v, Type = t, Output = a.Output, OutVar = a.Output && a.E is VarRef vr ? vr.Name : null });
            }
            int rc = CallProcedure(ep.Name, ep.Written, args, ep.Line);
            foreach (var a in args.Where(x => x.OutVar != null && x.Returned))
                Assign(GetVar(a.OutVar, ep.Line), a.Value, a.Type);
            if (ep.ReturnVar != null) Assign(GetVar(ep.ReturnVar, ep.Line), rc, TType.Int);
        }

        /// <summary>Runs a procedure by name (EXEC in a batch, or an RPC). OUTPUT arguments come back in args.</summary>
        public int CallProcedure(string[] parts, string written, List<ProcArg> args, int line)
        {
            string name = parts[parts.Length - 1];
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parts.Length <= 3)
            {
                SpExecuteSql(args, line);
                return 0;
            }
            string schema = parts.Length >= 2 && parts[parts.Length - 2] != "" ? parts[parts.Length - 2] : "dbo";
            string db = parts.Length >= 3 ? parts[parts.Length - 3] : st.CurrentDb;
            var proc = SsisProcedures.Find(schema, name);
            // Only sp_executesql and the procedures SsisProcedures knows in an SSISDB database can
            // be called in this stub; any other name, system or user-created, gives error 2812
            // here although SQL Server would run it.
            if (proc == null || !SessionState.IsSsisdb(db))
                throw new TsqlError(2812, 16, 62, $"Could not find stored procedure '{written}'.", false, line);
            string alias = st.Alias(db);
            return SsisProcedures.Invoke(proc, args, new ProcContext(this, alias), line);
        }

        void SpExecuteSql(List<ProcArg> args, int line)
        {
            ProcArg Named(string n, int pos) =>
                args.FirstOrDefault(a => a.Name != null && (a.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                ?? (pos < args.Count && args[pos].Name == null ? args[pos] : null);
            var stmt = Named("@stmt", 0) ?? Named("@statement", 0);
            var pdef = Named("@params", 1) ?? Named("@parameters", 1);
            if (stmt == null)
                throw new TsqlError(201, 16, 4, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.", false, line);
            if (stmt.Type != null && !stmt.Type.IsNullType && !(stmt.Type.IsUnicode || stmt.Type.T == SqlType.NVarChar))
                throw new TsqlError(214, 16, 2, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.", false, line);
            if (stmt.Value == null) return;
            var defs = pdef?.Value == null ? new List<(string, TType, bool)>() : Parser.ParseParamDefs((string)Conv.To(pdef.Value, pdef.Type, TType.NVarCharMax));
            var rest = args.Where(a => a != stmt && a != pdef).ToList();
            var ps = new List<Parameter>();
            int posIdx = 0;
            foreach (var a in rest)
            {
                string pname = a.Name ?? (posIdx < defs.Count ? defs[posIdx].Item1 : null);
                posIdx++;
                var def = defs.FirstOrDefault(d => d.Item1.Equals(pname, StringComparison.OrdinalIgnoreCase));
                if (def.Item1 == null) throw new TsqlError(8145, 16, 1, $"{pname} is not a parameter for procedure sp_executesql.", false, line);
                ps.Add(new Parameter { Name = def.Item1, Value = new SqlValue(def.Item2.T, Conv.To(a.Value, a.Type, def.Item2)) { Length = def.Item2.Len }, IsOutput = a.Output });
            }
            new Runner(st, sink, this).RunBatch((string)Conv.To(stmt.Value, stmt.Type, TType.NVarCharMax), ps, defs);
            foreach (var a in rest.Where(x => x.Output))
            {
                var p = ps.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
                if (p != null && a.OutVar != null) { a.Value = p.Value?.Value; a.Type = TType.Of(p.Value.Type, p.Value.Length); a.Returned = true; }
            }
        }

        // ---------------- DML ----------------

        (string Sql, List<Col> Cols, ObjInfo Obj) Target(string[] table, string tableVar, int line)
        {
            if (tableVar != null) { var tv = GetTableVar(tableVar, line); return (tv.Sql, tv.Cols, null); }
            var o = ResolveObject(table, line);
            return (o.Sql, o.Cols, o);
        }

        void ExecInsert(InsertStmt s)
        {
            var (sql, cols, obj) = Target(s.Table, s.TableVar, s.Line);
            // Every view is refused for INSERT here with error 4406, while SQL Server inserts
            // through a view whose target columns map to a single base table.
            if (obj != null && obj.IsView)
                throw new TsqlError(4406, 16, 1, $"Update or insert of view or function '{obj.Display}' failed because it contains a derived or constant field.", true, s.Line);
            List<Col> target;
            if (s.Cols == null) target = cols.Where(c => !c.Identity).ToList();
            else
            {
                target = new List<Col>();
                foreach (var n in s.Cols)
                {
                    var c = cols.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))
                        ?? throw new TsqlError(207, 16, 1, $"Invalid column name '{n}'.", true, s.Line);
                    if (c.Identity)
                        throw new TsqlError(544, 16, 1, $"Cannot insert explicit value for identity column in table '{obj?.Table ?? s.TableVar}' when IDENTITY_INSERT is set to OFF.", false, s.Line);
                    target.Add(c);
                }
            }
            string colList = string.Join(", ", target.Select(c => Translator.Q(c.Name)));
            int count = 0;
            if (s.Values != null)
            {
                // Each VALUES row here is written by its own INSERT, just as UPDATE and DELETE
                // below change each matched row with its own statement, so a failure partway
                // leaves the earlier rows written; SQL Server undoes the whole statement when it
                // fails.
                foreach (var row in s.Values)
                {
                    if (row.Count != target.Count)
                        throw row.Count > target.Count
                            ? new TsqlError(110, 15, 1, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", true, s.Line)
                            : new TsqlError(109, 15, 1, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", true, s.Line);
                    var tr = new Translator(this);
                    var vals = row.Select((e, i) => Translator.CvSql(tr.TE(e, null), target[i].Type).Sql);
                    count += Db.NonQuery(st, $"INSERT INTO {sql} ({colList}) VALUES ({string.Join(", ", vals)})", tr.Params);
                }
            }
            else
            {
                var tr = new Translator(this);
                var qr = tr.TQuery(s.Source, null);
                if (qr.Cols.Count != target.Count)
                    throw new TsqlError(120, 15, 1, "The select list for the INSERT statement contains " + (qr.Cols.Count < target.Count ? "fewer" : "more") + " items than the insert list. The number of SELECT values must match the number of INSERT columns.", true, s.Line);
                string cte = string.Join(", ", Enumerable.Range(0, target.Count).Select(i => "c" + i));
                var conv = target.Select((c, i) => Translator.CvSql(new Frag("c" + i, qr.Cols[i].Type), c.Type).Sql);
                count = Db.NonQuery(st, $"WITH _q({cte}) AS ({qr.Sql}) INSERT INTO {sql} ({colList}) SELECT {string.Join(", ", conv)} FROM _q", tr.Params);
            }
            st.RowCount = count;
            sink.RowCount(count);
        }

        /// <summary>UPDATE/DELETE, including the T-SQL form "UPDATE alias … FROM … JOIN …": the rows are found with a
        /// SELECT over the FROM clause, then changed one by one in the target's base table by key.</summary>
        (Scope Scope, string From, Src Target, string KeySql, string BaseSql, string KeyCol, UpdatableView Upd) DmlTarget(Translator tr, string[] target, string targetVar, List<TableSrc> from, int line)
        {
            var sc = new Scope(null);
            List<TableSrc> list = from ?? new List<TableSrc> { targetVar != null ? (TableSrc)new VarSrc { Var = targetVar } : new NamedSrc { Parts = target } };
            string fromSql = tr.FromClause(list, sc);
            Src t;
            if (targetVar != null) t = sc.Srcs.FirstOrDefault(x => x.Sql == GetTableVar(targetVar, line).Sql);
            else if (target.Length == 1) t = sc.Srcs.FirstOrDefault(x => x.Alias.Equals(target[0], StringComparison.OrdinalIgnoreCase));
            else t = null;
            if (t == null && targetVar == null)
            {
                var o = ResolveObject(target, line);
                t = sc.Srcs.FirstOrDefault(x => x.Obj != null && x.Obj.Sql == o.Sql);
            }
            if (t == null) throw new TsqlError(4104, 16, 1, $"The multi-part identifier \"{(targetVar ?? string.Join(".", target))}\" could not be bound.", true, line);
            if (t.Obj != null && t.Obj.IsView)
            {
                if (t.Obj.Upd == null)
                    throw new TsqlError(4406, 16, 1, $"Update or insert of view or function '{t.Obj.Display}' failed because it contains a derived or constant field.", true, line);
                return (sc, fromSql, t, Translator.Q(t.Alias) + "." + Translator.Q(t.Obj.Upd.Key), Translator.Q(t.Obj.DbAlias) + "." + Translator.Q(t.Obj.Upd.BaseTable), Translator.Q(t.Obj.Upd.Map[t.Obj.Upd.Key]), t.Obj.Upd);
            }
            return (sc, fromSql, t, Translator.Q(t.Alias) + ".rowid", t.Sql, "rowid", null);
        }

        void ExecUpdate(UpdateStmt s)
        {
            var tr = new Translator(this);
            var d = DmlTarget(tr, s.Target, s.TargetVar, s.From, s.Line);
            var sets = new List<(string BaseCol, Col Col, Frag F)>();
            foreach (var (colParts, e) in s.Sets)
            {
                string cn = colParts[colParts.Length - 1];
                if (colParts.Length > 1 && !colParts[colParts.Length - 2].Equals(d.Target.Alias, StringComparison.OrdinalIgnoreCase))
                    throw new TsqlError(4104, 16, 1, $"The multi-part identifier \"{string.Join(".", colParts)}\" could not be bound.", true, s.Line);
                var col = d.Target.Cols.FirstOrDefault(c => c.Name.Equals(cn, StringComparison.OrdinalIgnoreCase))
                    ?? throw new TsqlError(207, 16, 1, $"Invalid column name '{cn}'.", true, s.Line);
                string baseCol = col.Name;
                if (d.Upd != null && !d.Upd.Map.TryGetValue(col.Name, out baseCol))
                    throw new TsqlError(4406, 16, 1, $"Update or insert of view or function '{d.Target.Obj.Display}' failed because it contains a derived or constant field.", true, s.Line);
                sets.Add((baseCol, col, tr.TE(e, d.Scope)));
            }
            string sql = "SELECT " + d.KeySql + ", " + string.Join(", ", sets.Select(x => x.F.Sql)) + "\nFROM " + d.From + (s.Where != null ? "\nWHERE " + tr.Cond(s.Where, d.Scope).Sql : "");
            var rows = Db.Query(st, sql, tr.Params);
            var done = new HashSet<string>();
            int count = 0;
            foreach (var row in rows)
            {
                if (!done.Add(Convert.ToString(row[0], CultureInfo.InvariantCulture))) continue;
                var ps = new List<object>();
                var assigns = new List<string>();
                for (int i = 0; i < sets.Count; i++)
                {
                    var clr = Conv.To(Conv.FromStore(row[i + 1], sets[i].F.Type), sets[i].F.Type, sets[i].Col.Type);
                    ps.Add(Conv.ToStore(clr, sets[i].Col.Type));
                    assigns.Add(Translator.Q(sets[i].BaseCol) + " = $p" + i);
                }
                ps.Add(row[0]);
                count += Db.NonQuery(st, $"UPDATE {d.BaseSql} SET {string.Join(", ", assigns)} WHERE {d.KeyCol} = $p{sets.Count}", ps);
            }
            st.RowCount = count;
            sink.RowCount(count);
        }

        void ExecDelete(DeleteStmt s)
        {
            var tr = new Translator(this);
            var d = DmlTarget(tr, s.Target, s.TargetVar, s.From, s.Line);
            string sql = "SELECT DISTINCT " + d.KeySql + "\nFROM " + d.From + (s.Where != null ? "\nWHERE " + tr.Cond(s.Where, d.Scope).Sql : "");
            var rows = Db.Query(st, sql, tr.Params);
            int count = 0;
            foreach (var row in rows) count += Db.NonQuery(st, $"DELETE FROM {d.BaseSql} WHERE {d.KeyCol} = $p0", new List<object> { row[0] });
            st.RowCount = count;
            sink.RowCount(count);
        }

        void ExecKey(KeyStmt k)
        {
            if (k.All) { st.CloseAllKeys(); return; }
            if (!k.Open) { st.CloseKey(k.Key); return; }
            if (!SessionState.IsSsisdb(st.CurrentDb) || !SsisProcedures.KeyExists(new ProcContext(this, st.Alias(st.CurrentDb)), k.Key, k.Certificate))
                throw new TsqlError(15151, 16, 1, $"Cannot find the symmetric key '{k.Key}', because it does not exist or you do not have permission.", false);
            st.OpenKey(k.Key);
        }

        // ---------------- ITranslateContext ----------------

        public Variable GetVar(string name, int line)
        {
            if (vars.TryGetValue(name, out var v)) return v;
            throw new TsqlError(137, 15, 2, $"Must declare the scalar variable \"{name}\".", true, line);
        }

        public TableVar GetTableVar(string name, int line)
        {
            if (tvars.TryGetValue(name, out var v)) return v;
            throw new TsqlError(1087, 15, 2, $"Must declare the table variable \"{name}\".", true, line);
        }

        public ObjInfo ResolveObject(string[] parts, int line)
        {
            string display = string.Join(".", parts);
            if (parts.Length > 3) throw new TsqlError(7202, 11, 2, $"Could not find server '{parts[0]}' in sys.servers.", true, line);
            string name = parts[parts.Length - 1];
            string schema = parts.Length >= 2 && parts[parts.Length - 2] != "" ? parts[parts.Length - 2] : "dbo";
            string db = parts.Length == 3 ? parts[0] : null;
            string alias = schema.Equals("sys", StringComparison.OrdinalIgnoreCase) && name.Equals("openkeys", StringComparison.OrdinalIgnoreCase)
                ? "temp" : st.Alias(db ?? st.CurrentDb);
            string key = alias + "|" + schema + "." + name;
            if (objCache.TryGetValue(key, out var cached)) return cached;
            var o = Db.Describe(st, alias, schema + "." + name);
            if (o == null) throw new TsqlError(208, 16, 1, $"Invalid object name '{display}'.", true, line);
            o.Display = display;
            objCache[key] = o;
            return o;
        }

        public string SsisdbSchema(string dbPart, string display, int line)
        {
            string db = dbPart ?? st.CurrentDb;
            if (!SessionState.IsSsisdb(db))
                throw new TsqlError(4121, 16, 1, $"Cannot find either column \"{display.Split('.').Reverse().Skip(1).First()}\" or the user-defined function or aggregate \"{display}\", or the name is ambiguous.", true, line);
            return st.Alias(db);
        }

        public (object Value, TType Type) SysValue(string name, int line)
        {
            switch (name.ToLowerInvariant())
            {
                // @@SERVICENAME gives the server name in this stub, unlike SQL Server, which gives
                // the name of the instance's service.
                case "@@servername": case "@@servicename": return (st.ServerName, TType.SysName);
                case "@@version": return ("Microsoft SQL Server stand-in (SQLite " + st.Conn.ServerVersion + ")", TType.Of(SqlType.NVarChar, 300));
                case "@@trancount": return (st.TranCount, TType.Int);
                case "@@rowcount": return ((int)st.RowCount, TType.Int);
                case "@@error": return (st.LastError, TType.Int);
                case "@@spid": return ((short)st.Spid, TType.SmallInt);
                case "original_login": return (st.Login, TType.SysName);
                case "db_name": return (st.CurrentDb, TType.SysName);
                case "error_number": return (currentError?.Number, TType.Int);
                case "error_message": return (currentError?.Message, TType.Of(SqlType.NVarChar, 4000));
                case "error_severity": return (currentError == null ? (object)null : (int)currentError.Severity, TType.Int);
                case "error_state": return (currentError == null ? (object)null : (int)currentError.State, TType.Int);
                case "error_line": return (currentError?.Line, TType.Int);
                // ERROR_PROCEDURE is always NULL here, unlike SQL Server, which gives the name of
                // the procedure or trigger in which the caught error arose.
                case "error_procedure": return (null, TType.SysName);
            }
            throw new TsqlError(137, 15, 2, $"Must declare the scalar variable \"{name}\".", true, line);
        }
    }

    /// <summary>An argument of EXEC or of an RPC call.</summary>
    sealed class ProcArg
    {
        public string Name; public object Value; public TType Type; public bool Output, IsDefault, Returned; public string OutVar;
    }

    /// <summary>SQL Server's own message texts for the message numbers RAISERROR is called with here.</summary>
    static class Messages
    {
        /// <summary>
        /// Only these two numbers have text in this stub, so RAISERROR with any other number of
        /// 13000 or more gives error 18054 here, even where SQL Server's sys.messages holds a text
        /// for that number.
        /// </summary>
        public static string Text(int number) => number switch
        {
            27156 => "The property, '%ls', cannot be found in the catalog.",
            27182 => "The environment '%ls' does not exist or you have not been granted the appropriate permissions to access it.",
            _ => null
        };
    }
}
