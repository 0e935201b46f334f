// Part of the SQL Server stand-in: turns T-SQL queries and expressions into SQLite SQL, typing every expression as SQL Server would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn.Sql
{
    sealed class Col { public string Name; public TType Type; public bool Identity; public Col(string n, TType t) { Name = n; Type = t; } }

    /// <summary>A table or view as the engine sees it: its SQLite reference and typed columns.</summary>
    sealed class ObjInfo
    {
        public string Sql, Display, Schema, Table, DbAlias;   // Sql e.g. "d0_ssisdb"."catalog.folders"
        public bool IsView;
        public List<Col> Cols = new List<Col>();
        public UpdatableView Upd;                    // a view whose rows map one-to-one to a base table
    }

    sealed class UpdatableView { public string BaseTable, Key; public Dictionary<string, string> Map; }

    sealed class Frag
    {
        public string Sql; public TType Type;
        public Frag(string sql, TType t) { Sql = sql; Type = t; }
        public override string ToString() => Sql;
    }

    sealed class OutCol { public string Name; public TType Type; public string Sql; public Expr Source; }

    sealed class QueryResult { public string Sql; public List<OutCol> Cols; public Scope CoreScope; }

    sealed class Src { public string Alias; public string Sql; public List<Col> Cols; public ObjInfo Obj; }

    sealed class Scope
    {
        public List<Src> Srcs = new List<Src>();
        public Scope Parent;
        public Scope(Scope parent) { Parent = parent; }
    }

    /// <summary>What the translator needs from the running batch: variables, objects, session facts.</summary>
    interface ITranslateContext
    {
        Variable GetVar(string name, int line);
        TableVar GetTableVar(string name, int line);
        ObjInfo ResolveObject(string[] parts, int line);
        string SsisdbSchema(string dbPart, string display, int line);
        (object Value, TType Type) SysValue(string name, int line);
    }

    sealed class Translator
    {
        readonly ITranslateContext cx;
        public readonly List<object> Params = new List<object>();

        public Translator(ITranslateContext context) { cx = context; }

        public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        string Param(object storeValue) { Params.Add(storeValue); return "$p" + (Params.Count - 1); }
        Frag Value(object clr, TType t) => new Frag(Param(Conv.ToStore(clr, t)), t);

        // ---------------- queries ----------------

        public QueryResult TQuery(Query q, Scope outer)
        {
            if (q is SelectCore c) return TCore(c, outer);
            var s = (SetOpQ)q;
            var l = TQuery(s.L, outer);
            var r = TQuery(s.R, outer);
            if (l.Cols.Count != r.Cols.Count)
                throw new TsqlError(205, 16, 1, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
            var cols = new List<OutCol>();
            for (int i = 0; i < l.Cols.Count; i++)
                cols.Add(new OutCol { Name = l.Cols[i].Name, Type = TType.Common(l.Cols[i].Type, r.Cols[i].Type), Sql = l.Cols[i].Sql, Source = l.Cols[i].Source });
            string rsql = s.R is SetOpQ ? "SELECT * FROM (" + r.Sql + ")" : r.Sql;
            string op = s.Op == "UNION" ? (s.All ? "UNION ALL" : "UNION") : s.Op;
            return new QueryResult { Sql = l.Sql + "\n" + op + "\n" + rsql, Cols = cols, CoreScope = l.CoreScope };
        }

        QueryResult TCore(SelectCore c, Scope outer)
        {
            var sc = new Scope(outer);
            var from = new List<string>();
            foreach (var src in c.From) from.Add(TSource(src, sc));
            var outs = new List<OutCol>();
            foreach (var it in c.Items)
            {
                if (it.E is StarRef st)
                {
                    bool any = false;
                    foreach (var s in sc.Srcs)
                    {
                        if (st.Qualifier != null && !Eq(s.Alias, st.Qualifier)) continue;
                        any = true;
                        foreach (var col in s.Cols)
                            outs.Add(new OutCol { Name = col.Name, Type = col.Type, Sql = Q(s.Alias) + "." + Q(col.Name) });
                    }
                    if (!any)
                        throw st.Qualifier != null
                            ? new TsqlError(107, 16, 1, $"The column prefix '{st.Qualifier}' does not match with a table name or alias name used in the query.", true, st.Line)
                            : new TsqlError(263, 16, 1, "Must specify table to select from.", true, st.Line);
                    continue;
                }
                var f = TE(it.E, sc);
                if (f.Type.IsBool) throw new TsqlError(4145, 15, 1, "An expression of non-boolean type specified in a context where a condition is expected.", true, it.E.Line);
                string name = it.Alias ?? (it.E is ColRef cr ? cr.Parts[cr.Parts.Length - 1] : null);
                outs.Add(new OutCol { Name = name, Type = f.Type, Sql = f.Sql, Source = it.E });
            }
            var sql = new System.Text.StringBuilder("SELECT ");
            if (c.Distinct) sql.Append("DISTINCT ");
            for (int i = 0; i < outs.Count; i++)
            {
                if (i > 0) sql.Append(", ");
                sql.Append(outs[i].Sql).Append(" AS ").Append(Q(outs[i].Name ?? "_c" + i));
            }
            if (from.Count > 0) sql.Append("\nFROM ").Append(string.Join(", ", from));
            if (c.Where != null) sql.Append("\nWHERE ").Append(Cond(c.Where, sc).Sql);
            if (c.GroupBy.Count > 0) sql.Append("\nGROUP BY ").Append(string.Join(", ", c.GroupBy.Select(g => Collated(TE(g, sc)))));
            if (c.Having != null) sql.Append("\nHAVING ").Append(Cond(c.Having, sc).Sql);
            return new QueryResult { Sql = sql.ToString(), Cols = outs, CoreScope = sc };
        }

        static string Collated(Frag f) => f.Type.IsString ? f.Sql + " COLLATE NOCASE" : f.Sql;

        /// <summary>ORDER BY of a statement: by output position where the item names an output column, else by expression.</summary>
        public string OrderBy(QueryResult qr, Query q, List<OrderItem> items)
        {
            if (items == null || items.Count == 0) return "";
            var parts = new List<string>();
            foreach (var o in items)
            {
                string term = null;
                TType type = null;
                if (o.E is Lit lit && lit.Value is int pos)
                {
                    if (pos < 1 || pos > qr.Cols.Count) throw new TsqlError(108, 16, 1, $"The ORDER BY position number {pos} is out of range of the number of items in the select list.");
                    term = pos.ToString(CultureInfo.InvariantCulture); type = qr.Cols[pos - 1].Type;
                }
                else
                {
                    int idx = -1;
                    if (o.E is ColRef cr)
                    {
                        if (cr.Parts.Length == 1) idx = qr.Cols.FindIndex(c => c.Name != null && Eq(c.Name, cr.Parts[0]));
                        if (idx < 0) idx = qr.Cols.FindIndex(c => c.Source is ColRef s && s.Parts.Length == cr.Parts.Length && s.Parts.Zip(cr.Parts, Eq).All(x => x));
                    }
                    if (idx >= 0) { term = (idx + 1).ToString(CultureInfo.InvariantCulture); type = qr.Cols[idx].Type; }
                    else if (q is SelectCore)
                    {
                        var f = TE(o.E, qr.CoreScope);
                        term = f.Sql; type = f.Type;
                    }
                    else throw new TsqlError(104, 16, 1, "ORDER BY items must appear in the select list if the statement contains a UNION, INTERSECT or EXCEPT operator.");
                }
                parts.Add(term + (type != null && type.IsString ? " COLLATE NOCASE" : "") + (o.Desc ? " DESC" : ""));
            }
            return "\nORDER BY " + string.Join(", ", parts);
        }

        string TSource(TableSrc src, Scope sc)
        {
            switch (src)
            {
                case NamedSrc n:
                    {
                        var obj = cx.ResolveObject(n.Parts, 0);
                        string alias = n.Alias ?? n.Parts[n.Parts.Length - 1];
                        sc.Srcs.Add(new Src { Alias = alias, Cols = obj.Cols, Obj = obj, Sql = obj.Sql });
                        return obj.Sql + " AS " + Q(alias);
                    }
                case VarSrc v:
                    {
                        var tv = cx.GetTableVar(v.Var, 0);
                        string alias = v.Alias ?? v.Var;
                        sc.Srcs.Add(new Src { Alias = alias, Cols = tv.Cols, Sql = tv.Sql });
                        return tv.Sql + " AS " + Q(alias);
                    }
                case DerivedSrc d:
                    {
                        var qr = TQuery(d.Q, sc.Parent);
                        var cols = qr.Cols.Select((c, i) => new Col(c.Name ?? "_c" + i, c.Type)).ToList();
                        sc.Srcs.Add(new Src { Alias = d.Alias, Cols = cols });
                        return "(" + qr.Sql + ") AS " + Q(d.Alias);
                    }
                case JoinSrc j:
                    {
                        string l = TSource(j.L, sc);
                        string r = TSource(j.R, sc);
                        string kind = j.Kind == "INNER" ? "JOIN" : j.Kind == "CROSS" ? "CROSS JOIN" : j.Kind + " JOIN";
                        return l + "\n" + kind + " " + r + (j.On != null ? " ON " + Cond(j.On, sc).Sql : "");
                    }
            }
            throw new InvalidOperationException();
        }

        /// <summary>Adds the sources of a FROM list to a scope (used by UPDATE/DELETE … FROM).</summary>
        public string FromClause(List<TableSrc> from, Scope sc) => string.Join(", ", from.Select(s => TSource(s, sc)));

        // ---------------- expressions ----------------

        public Frag Cond(Expr e, Scope sc)
        {
            var f = TE(e, sc);
            if (!f.Type.IsBool) throw new TsqlError(4145, 15, 1, "An expression of non-boolean type specified in a context where a condition is expected.", true, e.Line);
            return f;
        }

        public Frag TE(Expr e, Scope sc)
        {
            switch (e)
            {
                case Lit l: return Literal(l);
                case VarRef v:
                    {
                        if (v.Name.StartsWith("@@", StringComparison.Ordinal)) { var (val, t) = cx.SysValue(v.Name, v.Line); return Value(val, t); }
                        var var = cx.GetVar(v.Name, v.Line);
                        return new Frag(Param(Conv.ToStore(var.Value, var.Type)), var.Type);
                    }
                case ColRef c: return Column(c, sc);
                case Unary u:
                    {
                        if (u.Op == "NOT") { var x = TE(u.E, sc); return new Frag("(NOT " + x.Sql + ")", TType.Bool); }
                        var f = TE(u.E, sc);
                        return new Frag("(" + u.Op + f.Sql + ")", f.Type);
                    }
                case Binary b: return BinaryOp(b, sc);
                case IsNullX n: { var f = TE(n.E, sc); return new Frag("(" + f.Sql + (n.Not ? " IS NOT NULL)" : " IS NULL)"), TType.Bool); }
                case LikeX lk:
                    {
                        var f = TE(lk.E, sc); var pt = TE(lk.Pattern, sc);
                        string s = "(" + f.Sql + (lk.Not ? " NOT LIKE " : " LIKE ") + pt.Sql;
                        if (lk.Escape != null) s += " ESCAPE " + TE(lk.Escape, sc).Sql;
                        return new Frag(s + ")", TType.Bool);
                    }
                case InX ix:
                    {
                        var f = TE(ix.E, sc);
                        string list;
                        if (ix.Sub != null) list = TQuery(ix.Sub, sc).Sql;
                        else list = string.Join(", ", ix.List.Select(x => Coerce(TE(x, sc), f.Type).Sql));
                        return new Frag("(" + Collated(f) + (ix.Not ? " NOT IN (" : " IN (") + list + "))", TType.Bool);
                    }
                case BetweenX bt:
                    {
                        var f = TE(bt.E, sc);
                        var lo = Coerce(TE(bt.Lo, sc), f.Type); var hi = Coerce(TE(bt.Hi, sc), f.Type);
                        return new Frag("(" + Collated(f) + (bt.Not ? " NOT BETWEEN " : " BETWEEN ") + lo.Sql + " AND " + hi.Sql + ")", TType.Bool);
                    }
                case ExistsX ex: return new Frag("(EXISTS (" + TQuery(ex.Sub, sc).Sql + "))", TType.Bool);
                case SubqX sq:
                    {
                        var qr = TQuery(sq.Q, sc);
                        if (qr.Cols.Count != 1)
                            throw new TsqlError(116, 16, 1, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.", true, sq.Line);
                        return new Frag("(" + qr.Sql + ")", qr.Cols[0].Type);
                    }
                case CaseX cs: return Case(cs, sc);
                case CastX ct: return Cast(ct, sc);
                case FuncX fn: return Function(fn, sc);
                case StarRef _: throw new TsqlError(102, 15, 1, "Incorrect syntax near '*'.", true, e.Line);
            }
            throw new InvalidOperationException(e.GetType().Name);
        }

        Frag Literal(Lit l)
        {
            switch (l.Value)
            {
                case null: return new Frag("NULL", l.Type);
                case int i: return new Frag(i.ToString(CultureInfo.InvariantCulture), l.Type);
                case long n: return new Frag(n.ToString(CultureInfo.InvariantCulture), l.Type);
                case string s: return new Frag("'" + s.Replace("'", "''") + "'", l.Type);
                default: return Value(l.Value, l.Type);
            }
        }

        Frag Column(ColRef c, Scope sc)
        {
            string name = c.Parts[c.Parts.Length - 1];
            string qual = c.Parts.Length >= 2 ? c.Parts[c.Parts.Length - 2] : null;
            bool qualSeen = false;
            for (var s = sc; s != null; s = s.Parent)
            {
                Src found = null; Col fc = null; int n = 0;
                foreach (var src in s.Srcs)
                {
                    if (qual != null && !Eq(src.Alias, qual)) continue;
                    if (qual != null) qualSeen = true;
                    var col = src.Cols.FirstOrDefault(x => Eq(x.Name, name));
                    if (col != null) { found = src; fc = col; n++; }
                }
                if (n > 1) throw new TsqlError(209, 16, 1, $"Ambiguous column name '{name}'.", true, c.Line);
                if (n == 1) return new Frag(Q(found.Alias) + "." + Q(fc.Name), fc.Type ?? TType.Null);
                if (qualSeen) break;
            }
            if (qual != null && !qualSeen)
                throw new TsqlError(4104, 16, 1, $"The multi-part identifier \"{string.Join(".", c.Parts)}\" could not be bound.", true, c.Line);
            throw new TsqlError(207, 16, 1, $"Invalid column name '{name}'.", true, c.Line);
        }

        enum Cls { Null, String, Number, Date, Guid, Binary, Variant }
        static Cls ClassOf(TType t) =>
            t.IsNullType ? Cls.Null : t.IsString ? Cls.String : t.IsNumber || t.IsBool ? Cls.Number : t.IsDate ? Cls.Date :
            t.T == SqlType.UniqueIdentifier ? Cls.Guid : t.T == SqlType.VarBinary ? Cls.Binary : Cls.Variant;

        public static Frag CvSql(Frag f, TType to, int style = 0) =>
            new Frag($"t_cv({f.Sql}, {f.Type.Code}, '{to.Name}', {style})", to);

        /// <summary>Implicit conversion of f to the class of t (as SQL Server converts the lower-precedence side).</summary>
        static Frag Coerce(Frag f, TType t)
        {
            var a = ClassOf(f.Type); var b = ClassOf(t);
            if (a == b || a == Cls.Null || b == Cls.Null || b == Cls.Variant) return f;
            if (a == Cls.Variant) return CvSql(f, t);
            if (f.Type.Precedence >= t.Precedence) return f;
            return CvSql(f, t);
        }

        Frag BinaryOp(Binary b, Scope sc)
        {
            if (b.Op == "AND" || b.Op == "OR")
            {
                var l = Cond(b.L, sc); var r = Cond(b.R, sc);
                return new Frag("(" + l.Sql + " " + b.Op + " " + r.Sql + ")", TType.Bool);
            }
            var lf = TE(b.L, sc); var rf = TE(b.R, sc);
            switch (b.Op)
            {
                case "=": case "<>": case "!=": case "<": case ">": case "<=": case ">=": case "!<": case "!>":
                    {
                        string op = b.Op == "!=" ? "<>" : b.Op == "!<" ? ">=" : b.Op == "!>" ? "<=" : b.Op;
                        var ca = ClassOf(lf.Type); var cb = ClassOf(rf.Type);
                        if (ca == Cls.String && cb == Cls.String) return new Frag("(" + lf.Sql + " " + op + " " + rf.Sql + " COLLATE NOCASE)", TType.Bool);
                        var common = TType.Common(lf.Type, rf.Type);
                        lf = Coerce(lf, common); rf = Coerce(rf, common);
                        return new Frag("(" + lf.Sql + " " + op + " " + rf.Sql + ")", TType.Bool);
                    }
                case "+":
                    {
                        var ca = ClassOf(lf.Type); var cb = ClassOf(rf.Type);
                        if (ca == Cls.Variant || cb == Cls.Variant)
                            throw new TsqlError(8117, 16, 1, "Operand data type sql_variant is invalid for add operator.", true, b.Line);
                        if ((ca == Cls.String || ca == Cls.Null) && (cb == Cls.String || cb == Cls.Null) && !(ca == Cls.Null && cb == Cls.Null))
                        {
                            var t = TType.Common(lf.Type, rf.Type);
                            int len = lf.Type.IsNullType ? rf.Type.Len : rf.Type.IsNullType ? lf.Type.Len : (lf.Type.Len < 0 || rf.Type.Len < 0 ? -1 : lf.Type.Len + rf.Type.Len);
                            int cap = t.IsUnicode ? 4000 : 8000;
                            // Here, a concatenation of two sized strings whose lengths add up past
                            // 8000 bytes becomes a max-length type. SQL Server keeps such a result
                            // at 8000 bytes (4000 characters for Unicode) and truncates it.
                            if (len > cap) len = -1;
                            return new Frag("(" + lf.Sql + " || " + rf.Sql + ")", TType.Of(t.T, len));
                        }
                        if (ca == Cls.Binary && cb == Cls.Binary) return new Frag("t_binconcat(" + lf.Sql + ", " + rf.Sql + ")", TType.VarBinaryMax);
                        if (ca == Cls.Date && cb == Cls.Number) return new Frag($"t_dateadd('day', {rf.Sql}, {lf.Sql}, {lf.Type.Code})", lf.Type);
                        if (cb == Cls.Date && ca == Cls.Number) return new Frag($"t_dateadd('day', {lf.Sql}, {rf.Sql}, {rf.Type.Code})", rf.Type);
                        return Arith("+", lf, rf);
                    }
                case "-": case "*": case "/": case "%":
                    if (ClassOf(lf.Type) == Cls.Date && ClassOf(rf.Type) == Cls.Number && b.Op == "-")
                        return new Frag($"t_dateadd('day', -({rf.Sql}), {lf.Sql}, {lf.Type.Code})", lf.Type);
                    return Arith(b.Op, lf, rf);
                case "&": case "|":
                    return new Frag("(" + lf.Sql + " " + b.Op + " " + rf.Sql + ")", TType.Common(lf.Type, rf.Type));
            }
            throw new TsqlError(102, 15, 1, $"Incorrect syntax near '{b.Op}'.", true, b.Line);
        }

        Frag Arith(string op, Frag l, Frag r)
        {
            var t = TType.Common(l.Type, r.Type);
            if (t.IsNullType) t = TType.Int;
            if (!t.IsNumber)
                throw new TsqlError(8117, 16, 1, $"Operand data type {Conv.BaseName(t)} is invalid for {(op == "+" ? "add" : op == "-" ? "subtract" : op == "*" ? "multiply" : op == "/" ? "divide" : "modulo")} operator.");
            if (t.T == SqlType.Bit) t = TType.Int;
            l = Coerce(l, t); r = Coerce(r, t);
            if (op == "/") return new Frag($"t_div({l.Sql}, {r.Sql})", t);
            return new Frag("(" + l.Sql + " " + op + " " + r.Sql + ")", t);
        }

        Frag Case(CaseX cs, Scope sc)
        {
            Frag operand = cs.Operand != null ? TE(cs.Operand, sc) : null;
            var conds = new List<string>();
            var vals = new List<Frag>();
            TType t = TType.Null;
            foreach (var (w, th) in cs.Whens)
            {
                string cond;
                if (operand != null)
                {
                    var wf = TE(w, sc);
                    bool str = ClassOf(operand.Type) == Cls.String && ClassOf(wf.Type) == Cls.String;
                    cond = str ? "(" + operand.Sql + " = " + wf.Sql + " COLLATE NOCASE)" : "(" + operand.Sql + " = " + Coerce(wf, operand.Type).Sql + ")";
                }
                else cond = Cond(w, sc).Sql;
                conds.Add(cond);
                var v = TE(th, sc);
                vals.Add(v);
                t = TType.Common(t, v.Type);
            }
            Frag el = cs.Else != null ? TE(cs.Else, sc) : null;
            if (el != null) t = TType.Common(t, el.Type);
            var sb = new System.Text.StringBuilder("CASE");
            for (int i = 0; i < conds.Count; i++) sb.Append(" WHEN ").Append(conds[i]).Append(" THEN ").Append(Coerce(vals[i], t).Sql);
            if (el != null) sb.Append(" ELSE ").Append(Coerce(el, t).Sql);
            sb.Append(" END");
            return new Frag(sb.ToString(), t);
        }

        Frag Cast(CastX ct, Scope sc)
        {
            var f = TE(ct.E, sc);
            int style = 0;
            if (ct.Style != null)
            {
                if (!(ct.Style is Lit sl && sl.Value is int si)) throw new TsqlError(102, 15, 1, "Incorrect syntax near 'CONVERT'.", true, ct.Line);
                style = si;
            }
            if (ct.To.T == SqlType.SqlVariant && f.Type.T == SqlType.SqlVariant && !f.Type.IsNullType) return f;
            if (f.Type.IsBool) throw new TsqlError(4145, 15, 1, "An expression of non-boolean type specified in a context where a condition is expected.", true, ct.Line);
            return CvSql(f, ct.To, style);
        }

        Frag Arg(FuncX fn, int i, Scope sc) => TE(fn.Args[i], sc);

        void Arity(FuncX fn, int min, int max)
        {
            if (fn.Args.Count < min || fn.Args.Count > max)
                throw new TsqlError(174, 15, 1, $"The {fn.Name[fn.Name.Length - 1].ToLowerInvariant()} function requires {min} argument(s).", true, fn.Line);
        }

        Frag Function(FuncX fn, Scope sc)
        {
            string name = fn.Name[fn.Name.Length - 1].ToLowerInvariant();
            string schema = fn.Name.Length >= 2 ? fn.Name[fn.Name.Length - 2].ToLowerInvariant() : null;
            if (schema == "catalog" || schema == "internal") return SsisFunction(fn, name, schema, sc);
            if (schema != null && schema != "dbo" && schema != "sys")
                throw new TsqlError(4121, 16, 1, $"Cannot find either column \"{fn.Name[fn.Name.Length - 2]}\" or the user-defined function or aggregate \"{string.Join(".", fn.Name)}\", or the name is ambiguous.", true, fn.Line);
            switch (name)
            {
                case "count":
                case "count_big":
                    {
                        var t = name == "count" ? TType.Int : TType.BigInt;
                        if (fn.Star) return new Frag("count(*)", t);
                        Arity(fn, 1, 1);
                        return new Frag("count(" + (fn.Distinct ? "DISTINCT " : "") + Arg(fn, 0, sc).Sql + ")", t);
                    }
                case "max": case "min":
                    { Arity(fn, 1, 1); var a = Arg(fn, 0, sc); return new Frag(name + "(" + Collated(a) + ")", a.Type); }
                // A decimal argument keeps its own type here. SQL Server widens the sum of
                // decimal(p,s) to decimal(38,s).
                case "sum":
                    { Arity(fn, 1, 1); var a = Arg(fn, 0, sc); var t = a.Type.IsInteger && a.Type.T != SqlType.BigInt ? TType.Int : a.Type; return new Frag("sum(" + (fn.Distinct ? "DISTINCT " : "") + a.Sql + ")", t); }
                case "avg":
                    {
                        Arity(fn, 1, 1); var a = Arg(fn, 0, sc);
                        // A decimal argument keeps its own type here. SQL Server returns
                        // decimal(38, max(s,6)) for the average of decimal(p,s).
                        return a.Type.IsInteger ? new Frag("CAST(avg(" + a.Sql + ") AS INTEGER)", a.Type.T == SqlType.BigInt ? TType.BigInt : TType.Int) : new Frag("avg(" + a.Sql + ")", a.Type);
                    }
                case "coalesce":
                case "isnull":
                    {
                        if (fn.Args.Count < 2 || (name == "isnull" && fn.Args.Count != 2))
                            throw new TsqlError(174, 15, 1, $"The {name} function requires 2 argument(s).", true, fn.Line);
                        var args = fn.Args.Select(a => TE(a, sc)).ToList();
                        TType t = name == "isnull" ? args[0].Type : args.Aggregate(TType.Null, (acc, a) => TType.Common(acc, a.Type));
                        if (t.IsNullType && name == "coalesce") throw new TsqlError(4127, 16, 1, "At least one of the arguments to COALESCE must be an expression that is not the NULL constant.", true, fn.Line);
                        return new Frag("coalesce(" + string.Join(", ", args.Select(a => Coerce(a, t).Sql)) + ")", t);
                    }
                case "nullif": { Arity(fn, 2, 2); var a = Arg(fn, 0, sc); var b = Coerce(Arg(fn, 1, sc), a.Type); return new Frag("nullif(" + a.Sql + ", " + b.Sql + ")", a.Type); }
                case "substring":
                    {
                        Arity(fn, 3, 3); var s = Arg(fn, 0, sc);
                        return new Frag($"t_substring({s.Sql}, {Arg(fn, 1, sc).Sql}, {Arg(fn, 2, sc).Sql})", s.Type.IsString ? s.Type : TType.Of(SqlType.VarChar, 8000));
                    }
                case "left":
                    { Arity(fn, 2, 2); var s = Arg(fn, 0, sc); return new Frag($"t_substring({s.Sql}, 1, {Arg(fn, 1, sc).Sql})", s.Type.IsString ? s.Type : TType.Of(SqlType.VarChar, 8000)); }
                case "reverse": { Arity(fn, 1, 1); var s = Arg(fn, 0, sc); return new Frag($"t_reverse({s.Sql})", s.Type.IsString ? s.Type : TType.Of(SqlType.VarChar, 8000)); }
                case "charindex":
                    {
                        Arity(fn, 2, 3);
                        string start = fn.Args.Count == 3 ? Arg(fn, 2, sc).Sql : "1";
                        return new Frag($"t_charindex({Arg(fn, 0, sc).Sql}, {Arg(fn, 1, sc).Sql}, {start})", TType.Int);
                    }
                case "datalength":
                    {
                        Arity(fn, 1, 1); var a = Arg(fn, 0, sc);
                        return new Frag($"t_datalength({a.Sql}, {a.Type.Code})", a.Type.Len < 0 && (a.Type.IsString || a.Type.T == SqlType.VarBinary) ? TType.BigInt : TType.Int);
                    }
                // The result is always typed int here. SQL Server's LEN returns bigint for
                // varchar(max), nvarchar(max) and varbinary(max) arguments.
                case "len": { Arity(fn, 1, 1); return new Frag($"t_len({Arg(fn, 0, sc).Sql})", TType.Int); }
                case "replace":
                    {
                        Arity(fn, 3, 3);
                        var a = Arg(fn, 0, sc); var b = Arg(fn, 1, sc); var c = Arg(fn, 2, sc);
                        bool uni = a.Type.IsUnicode || b.Type.IsUnicode || c.Type.IsUnicode;
                        return new Frag($"t_replace({a.Sql}, {b.Sql}, {c.Sql})", TType.Of(uni ? SqlType.NVarChar : SqlType.VarChar, uni ? 4000 : 8000));
                    }
                case "upper": case "lower": case "ltrim": case "rtrim":
                    { Arity(fn, 1, 1); var a = Arg(fn, 0, sc); return new Frag(name + "(" + a.Sql + ")", a.Type.IsString ? a.Type : TType.Of(SqlType.VarChar, 8000)); }
                // SYSDATETIME is typed datetime here, like GETDATE. SQL Server returns
                // datetime2(7) for it.
                case "getdate": case "current_timestamp": case "sysdatetime": Arity(fn, 0, 0); return new Frag("t_getdate()", TType.DateTime);
                // SYSUTCDATETIME is typed datetime here, like GETUTCDATE. SQL Server returns
                // datetime2(7) for it.
                case "getutcdate": case "sysutcdatetime": Arity(fn, 0, 0); return new Frag("t_getutcdate()", TType.DateTime);
                case "sysdatetimeoffset": Arity(fn, 0, 0); return new Frag("t_sysdto()", TType.DateTimeOffset);
                case "dateadd":
                    {
                        Arity(fn, 3, 3);
                        string part = fn.Args[0] is ColRef pc && pc.Parts.Length == 1 ? pc.Parts[0].ToLowerInvariant() : null;
                        if (part == null) throw new TsqlError(155, 15, 1, "'' is not a recognized dateadd option.", true, fn.Line);
                        var d = Arg(fn, 2, sc);
                        var t = d.Type.IsDate ? d.Type : TType.DateTime;
                        return new Frag($"t_dateadd('{part}', {Arg(fn, 1, sc).Sql}, {d.Sql}, {d.Type.Code})", t);
                    }
                case "serverproperty": Arity(fn, 1, 1); return new Frag($"t_serverproperty({Arg(fn, 0, sc).Sql})", TType.Variant);
                // All of these names give the login name here. SQL Server returns the database
                // user name (such as dbo) for USER, USER_NAME, CURRENT_USER and SESSION_USER, and
                // USER_NAME also takes an optional user id, which the stub never looks at.
                case "original_login": case "suser_sname": case "suser_name": case "system_user": case "session_user": case "user": case "user_name": case "current_user":
                    { var (v, t) = cx.SysValue("original_login", fn.Line); return Value(v, t); }
                // Only the argument-free form is accepted here. SQL Server's DB_NAME also takes an
                // optional database id and returns the name of that database.
                case "db_name": { Arity(fn, 0, 0); var (v, t) = cx.SysValue("db_name", fn.Line); return Value(v, t); }
                case "error_number": case "error_message": case "error_severity": case "error_state": case "error_line": case "error_procedure":
                    { var (v, t) = cx.SysValue(name, fn.Line); return Value(v, t); }
                case "newid": Arity(fn, 0, 0); return new Frag("t_newid()", TType.Guid);
                // Only the ciphertext is passed on here. The add_authenticator and authenticator
                // arguments that SQL Server uses to check the decryption are accepted but ignored.
                case "decryptbykey": Arity(fn, 1, 3); return new Frag($"t_decrypt({Arg(fn, 0, sc).Sql})", TType.Of(SqlType.VarBinary, 8000));
            }
            if (fn.Name.Length == 1)
                throw new TsqlError(195, 15, 10, $"'{fn.Name[0]}' is not a recognized built-in function name.", true, fn.Line);
            throw new TsqlError(4121, 16, 1, $"Cannot find either column \"{fn.Name[fn.Name.Length - 2]}\" or the user-defined function or aggregate \"{string.Join(".", fn.Name)}\", or the name is ambiguous.", true, fn.Line);
        }

        /// <summary>The SSISDB functions the code calls, computed from the catalog's own tables.</summary>
        Frag SsisFunction(FuncX fn, string name, string schema, Scope sc)
        {
            string display = string.Join(".", fn.Name);
            string db = cx.SsisdbSchema(fn.Name.Length >= 3 ? fn.Name[fn.Name.Length - 3] : null, display, fn.Line);
            string T(string t) => Q(db) + "." + Q(t);
            switch (schema + "." + name)
            {
                case "catalog.get_operation_log_size":
                    Arity(fn, 0, 0);
                    return new Frag($"(SELECT CAST(coalesce(sum(length(coalesce(object_name,'')) * 2 + length(coalesce(caller_name,'')) * 2 + length(coalesce(server_name,'')) * 2 + length(coalesce(machine_name,'')) * 2 + 80), 0) / 1024 AS INTEGER) FROM {T("internal.operations")})", TType.BigInt);
                case "catalog.get_version_log_size":
                    Arity(fn, 0, 0);
                    return new Frag($"(SELECT CAST(coalesce(sum(length(object_data)), 0) / 1024 AS INTEGER) FROM {T("internal.object_versions")})", TType.BigInt);
                case "internal.get_encryption_algorithm":
                    Arity(fn, 0, 0);
                    return new Frag($"(SELECT property_value FROM {T("internal.catalog_properties")} WHERE property_name = 'ENCRYPTION_ALGORITHM')", TType.Of(SqlType.NVarChar, 256));
                case "internal.get_value_by_data_type":
                    Arity(fn, 2, 2);
                    return new Frag($"t_valbytype({Arg(fn, 0, sc).Sql}, {Arg(fn, 1, sc).Sql})", TType.Variant);
            }
            throw new TsqlError(4121, 16, 1, $"Cannot find either column \"{fn.Name[fn.Name.Length - 2]}\" or the user-defined function or aggregate \"{display}\", or the name is ambiguous.", true, fn.Line);
        }
    }
}
