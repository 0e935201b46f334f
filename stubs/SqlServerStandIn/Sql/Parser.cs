// Part of the SQL Server stand-in: the T-SQL parser, with the batch's compile-time checks (variables declared once, before use).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn.Sql
{
    sealed class Parser
    {
        /// <summary>
        /// Holds only part of SQL Server's reserved words. Words SQL Server reserves that are
        /// missing here, such as KEY, MERGE or PIVOT, pass IsPlainName and can be used unquoted as
        /// names or aliases.
        /// </summary>
        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ADD","ALL","ALTER","AND","ANY","AS","ASC","BEGIN","BETWEEN","BREAK","BY","CASCADE","CASE","CHECK","CLOSE","COLLATE",
            "COLUMN","COMMIT","CONSTRAINT","CONTINUE","CONVERT","CREATE","CROSS","CURRENT_TIMESTAMP","CURSOR","DECLARE","DEFAULT",
            "DELETE","DESC","DISTINCT","DROP","ELSE","END","ESCAPE","EXCEPT","EXEC","EXECUTE","EXISTS","FETCH","FOR","FOREIGN","FROM",
            "FULL","FUNCTION","GOTO","GRANT","GROUP","HAVING","IDENTITY","IF","IN","INNER","INSERT","INTERSECT","INTO","IS","JOIN",
            "LEFT","LIKE","NOT","NULL","OF","OFF","ON","OPEN","OPTION","OR","ORDER","OUTER","PRINT","PRIMARY","PROC","PROCEDURE",
            "RAISERROR","REFERENCES","RETURN","REVOKE","RIGHT","ROLLBACK","SELECT","SET","TABLE","THEN","TO","TOP","TRAN",
            "TRANSACTION","TRUNCATE","UNION","UNIQUE","UPDATE","USE","VALUES","WHEN","WHERE","WHILE","WITH","SYSTEM_USER","USER","SESSION_USER" };

        readonly List<Token> toks;
        int p;
        readonly HashSet<string> declared, tableVars;

        Parser(List<Token> t, IEnumerable<string> predeclared)
        {
            toks = t;
            declared = new HashSet<string>(predeclared ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            tableVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static List<Stmt> ParseBatch(string sql, IEnumerable<string> predeclared)
        {
            var ps = new Parser(Lexer.Lex(sql), predeclared);
            var list = new List<Stmt>();
            while (true)
            {
                while (ps.AcceptOp(";")) { }
                if (ps.Peek().Kind == Tk.EOF) return list;
                list.Add(ps.Statement());
            }
        }

        /// <summary>Parses a parameter definition list as sp_executesql takes it ("@a int, @b nvarchar(10) OUTPUT").</summary>
        public static List<(string Name, TType Type, bool Output)> ParseParamDefs(string defs)
        {
            var ps = new Parser(Lexer.Lex(defs ?? ""), null);
            var r = new List<(string, TType, bool)>();
            while (ps.Peek().Kind == Tk.Var)
            {
                string n = ps.Next().Text;
                ps.Accept("AS");
                var t = ps.ParseType(false);
                bool o = ps.Accept("OUTPUT") || ps.Accept("OUT");
                r.Add((n, t, o));
                if (!ps.AcceptOp(",")) break;
            }
            if (ps.Peek().Kind != Tk.EOF) throw TsqlError.Syntax(ps.Peek());
            return r;
        }

        // ---- token helpers ----
        Token Peek(int k = 0) => toks[Math.Min(p + k, toks.Count - 1)];
        Token Next() => toks[Math.Min(p++, toks.Count - 1)];
        bool Accept(string kw) { if (Peek().Is(kw)) { p++; return true; } return false; }
        void Expect(string kw) { if (!Accept(kw)) throw TsqlError.Syntax(Peek()); }
        bool AcceptOp(string op) { if (Peek().IsOp(op)) { p++; return true; } return false; }
        void ExpectOp(string op) { if (!AcceptOp(op)) throw TsqlError.Syntax(Peek()); }
        bool IsReserved(Token t) => t.Kind == Tk.Ident && Reserved.Contains(t.Text);
        bool IsPlainName(Token t) => t.Kind == Tk.QIdent || (t.Kind == Tk.Ident && !Reserved.Contains(t.Text));

        string Name()
        {
            var t = Peek();
            if (!IsPlainName(t)) throw TsqlError.Syntax(t);
            p++; return t.Text;
        }

        string[] DottedName()
        {
            var parts = new List<string> { Name() };
            while (Peek().IsOp("."))
            {
                if (Peek(1).IsOp("*")) break;
                p++;
                if (Peek().IsOp(".")) { parts.Add(""); continue; }
                parts.Add(Name());
            }
            if (parts.Count > 4) throw TsqlError.Syntax(Peek());
            return parts.ToArray();
        }

        string UseVar(Token t)
        {
            if (!declared.Contains(t.Text)) throw new TsqlError(137, 15, 2, $"Must declare the scalar variable \"{t.Text}\".", true, t.Line);
            return t.Text;
        }

        string UseTableVar(Token t)
        {
            if (!tableVars.Contains(t.Text)) throw new TsqlError(1087, 15, 2, $"Must declare the table variable \"{t.Text}\".", true, t.Line);
            return t.Text;
        }

        void Declare(Token t)
        {
            if (declared.Contains(t.Text) || tableVars.Contains(t.Text))
                throw new TsqlError(134, 15, 1, $"The variable name '{t.Text}' has already been declared. Variable names must be unique within a query batch or stored procedure.", true, t.Line);
        }

        // ---- statements ----
        Stmt Statement()
        {
            var t = Peek();
            int line = t.Line;
            Stmt s = StatementCore();
            s.Line = line;
            return s;
        }

        Stmt StatementCore()
        {
            var t = Peek();
            if (t.IsOp("(")) return SelectStatement();
            if (t.Kind != Tk.Ident) throw TsqlError.Syntax(t);
            switch (t.Text.ToUpperInvariant())
            {
                case "SELECT": return SelectStatement();
                case "DECLARE": return DeclareStatement();
                case "SET": return SetStatement();
                case "IF":
                    {
                        Next();
                        var s = new IfStmt { Cond = Expr() };
                        s.Then = Statement();
                        int save = p;
                        while (AcceptOp(";")) { }
                        if (Accept("ELSE")) s.Else = Statement(); else p = save;
                        return s;
                    }
                case "BEGIN": return BeginStatement();
                case "PRINT": Next(); return new PrintStmt { E = Expr() };
                case "EXEC": case "EXECUTE": return ExecStatement();
                case "RAISERROR": return RaiseStatement();
                case "RETURN":
                    {
                        Next();
                        var n = Peek();
                        Expr e = null;
                        if (n.Kind == Tk.Num || n.Kind == Tk.Var || n.IsOp("(") || n.IsOp("-")) e = Expr();
                        return new ReturnStmt { E = e };
                    }
                case "USE": Next(); return new UseStmt { Db = Name() };
                case "COMMIT": case "ROLLBACK":
                    {
                        Next();
                        // The transaction name after COMMIT or ROLLBACK is read and dropped, not
                        // kept in TranStmt. SQL Server uses a savepoint name after ROLLBACK TRAN
                        // to roll back only to that savepoint.
                        if (Accept("TRAN") || Accept("TRANSACTION") || Accept("WORK")) { if (IsPlainName(Peek()) && !Peek().Is("SAVE")) Next(); }
                        return new TranStmt { Kind = t.Text.ToUpperInvariant() };
                    }
                case "INSERT": return InsertStatement();
                case "UPDATE": return UpdateStatement();
                case "DELETE": return DeleteStatement();
                case "OPEN":
                    {
                        // Only DECRYPTION BY CERTIFICATE is accepted here. The password is only
                        // checked to be a string literal and is then dropped rather than stored in
                        // KeyStmt. SQL Server also accepts an asymmetric key, a symmetric key or a
                        // password as the decryptor.
                        Next(); Expect("SYMMETRIC"); Expect("KEY");
                        var s = new KeyStmt { Open = true, Key = Name() };
                        Expect("DECRYPTION"); Expect("BY"); Expect("CERTIFICATE");
                        s.Certificate = Name();
                        if (Accept("WITH")) { Expect("PASSWORD"); ExpectOp("="); var pw = Next(); if (pw.Kind != Tk.Str && pw.Kind != Tk.NStr) throw TsqlError.Syntax(pw); }
                        return s;
                    }
                case "CLOSE":
                    {
                        Next();
                        if (Accept("ALL")) { Expect("SYMMETRIC"); Expect("KEYS"); return new KeyStmt { All = true }; }
                        Expect("SYMMETRIC"); Expect("KEY");
                        return new KeyStmt { Key = Name() };
                    }
                case "CREATE": return CreateStatement();
                case "DROP":
                    {
                        Next(); Expect("TABLE");
                        var s = new DropTableStmt();
                        // Takes a single table name. SQL Server accepts a comma-separated list of
                        // tables in one DROP TABLE.
                        if (Peek().Is("IF") && Peek(1).Is("EXISTS")) { p += 2; s.IfExists = true; }
                        s.Name = DottedName();
                        return s;
                    }
                case "TRUNCATE": Next(); Expect("TABLE"); return new TruncateStmt { Name = DottedName() };
                // Any other statement, such as WHILE, ALTER, SAVE TRAN or a WITH common table
                // expression, is a syntax error here, though SQL Server runs them.
                default: throw TsqlError.Syntax(t);
            }
        }

        Stmt BeginStatement()
        {
            Next();
            if (Accept("TRAN") || Accept("TRANSACTION"))
            {
                if (IsPlainName(Peek())) Next();
                return new TranStmt { Kind = "BEGIN" };
            }
            if (Accept("TRY"))
            {
                var tr = new TryStmt { Try = BlockBody() };
                Expect("END"); Expect("TRY");
                while (AcceptOp(";")) { }
                Expect("BEGIN"); Expect("CATCH");
                tr.Catch = BlockBody();
                Expect("END"); Expect("CATCH");
                return tr;
            }
            var b = BlockBody();
            Expect("END");
            return b;
        }

        BlockStmt BlockBody()
        {
            var b = new BlockStmt { Line = Peek().Line };
            while (true)
            {
                while (AcceptOp(";")) { }
                var t = Peek();
                if (t.Is("END")) return b;
                if (t.Kind == Tk.EOF) throw TsqlError.Syntax(t);
                b.Body.Add(Statement());
            }
        }

        Stmt SelectStatement()
        {
            var s = new SelectStmt { Q = QueryExpr() };
            if (Accept("ORDER")) { Expect("BY"); s.OrderBy = OrderList(); }
            // Query hints in OPTION (...) are skipped by bracket depth and not kept, while SQL
            // Server applies them.
            if (Peek().Is("OPTION") && Peek(1).IsOp("(")) { p++; SkipParens(); }
            return s;
        }

        void SkipParens()
        {
            ExpectOp("(");
            int depth = 1;
            while (depth > 0)
            {
                var t = Next();
                if (t.Kind == Tk.EOF) throw TsqlError.Syntax(t);
                if (t.IsOp("(")) depth++; else if (t.IsOp(")")) depth--;
            }
        }

        List<OrderItem> OrderList()
        {
            var list = new List<OrderItem>();
            do
            {
                var o = new OrderItem { E = Expr() };
                if (Accept("DESC")) o.Desc = true; else Accept("ASC");
                list.Add(o);
            } while (AcceptOp(","));
            return list;
        }

        Stmt DeclareStatement()
        {
            Next();
            var s = new DeclareStmt();
            do
            {
                var vt = Next();
                if (vt.Kind != Tk.Var) throw TsqlError.Syntax(vt);
                Accept("AS");
                var d = new DeclVar { Name = vt.Text };
                if (Accept("TABLE"))
                {
                    Declare(vt);
                    d.TableCols = new List<ColDef>();
                    ExpectOp("(");
                    do { if (Peek().IsOp(")")) break; d.TableCols.Add(ColumnDef(out _)); } while (AcceptOp(","));
                    ExpectOp(")");
                    tableVars.Add(vt.Text);
                    s.Vars.Add(d);
                    return s;
                }
                d.Type = ParseType(false);
                if (AcceptOp("=")) d.Init = Expr();
                Declare(vt);
                declared.Add(vt.Text);
                s.Vars.Add(d);
            } while (AcceptOp(","));
            return s;
        }

        public TType ParseType(bool castContext)
        {
            var t = Peek();
            string[] parts = DottedName();
            int? a = null; bool max = false;
            if (AcceptOp("("))
            {
                if (Accept("MAX")) max = true;
                else { var n = Next(); if (n.Kind != Tk.Num) throw TsqlError.Syntax(n); a = int.Parse(n.Text, CultureInfo.InvariantCulture); }
                // The scale of a type such as decimal(10,2) is checked to be a number and then
                // dropped, so only the precision 10 reaches TType.Parse. SQL Server keeps both.
                if (AcceptOp(",")) { var n2 = Next(); if (n2.Kind != Tk.Num) throw TsqlError.Syntax(n2); }
                ExpectOp(")");
            }
            var ty = TType.Parse(parts.Length > 1 ? parts[parts.Length - 2] : null, parts[parts.Length - 1], a, max, castContext);
            if (ty == null) throw new TsqlError(2715, 16, 6, $"Column, parameter, or variable #1: Cannot find data type {string.Join(".", parts)}.", true, t.Line);
            return ty;
        }

        ColDef ColumnDef(out List<string> tablePk)
        {
            tablePk = null;
            if (Peek().Is("CONSTRAINT") || Peek().Is("PRIMARY") || Peek().Is("UNIQUE"))
            {
                if (Accept("CONSTRAINT")) Name();
                bool pk = Accept("PRIMARY");
                if (pk) Expect("KEY"); else Expect("UNIQUE");
                if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
                ExpectOp("(");
                var cols = new List<string>();
                do { cols.Add(Name()); if (!Accept("ASC")) Accept("DESC"); } while (AcceptOp(","));
                ExpectOp(")");
                // A UNIQUE table constraint is parsed and discarded; only a PRIMARY KEY's column
                // list comes back through tablePk. SQL Server enforces both.
                if (pk) tablePk = cols;
                return null;
            }
            var c = new ColDef { Name = Name(), Type = ParseType(false) };
            // In this loop, COLLATE names, column UNIQUE, CLUSTERED or NONCLUSTERED, named
            // CONSTRAINTs and the seed and increment of IDENTITY(seed, increment) are parsed and
            // thrown away. SQL Server applies each of them.
            while (true)
            {
                if (Accept("COLLATE")) Name();
                else if (Accept("NULL")) { }
                else if (Peek().Is("NOT") && Peek(1).Is("NULL")) { p += 2; c.NotNull = true; }
                else if (Accept("IDENTITY")) { c.Identity = true; if (AcceptOp("(")) { Expr(); ExpectOp(","); Expr(); ExpectOp(")"); } }
                else if (Accept("PRIMARY")) { Expect("KEY"); c.PrimaryKey = true; if (!Accept("CLUSTERED")) Accept("NONCLUSTERED"); }
                else if (Accept("UNIQUE")) { }
                else if (Accept("CONSTRAINT")) { Name(); }
                else if (Accept("DEFAULT")) c.Default = Primary();
                else break;
            }
            return c;
        }

        Stmt SetStatement()
        {
            Next();
            var t = Peek();
            if (t.Kind == Tk.Var)
            {
                Next();
                var op = Next();
                if (!(op.IsOp("=") || op.IsOp("+=") || op.IsOp("-=") || op.IsOp("*=") || op.IsOp("/="))) throw TsqlError.Syntax(op);
                string v = UseVar(t);
                return new SetVarStmt { Var = v, Op = op.Text, E = Expr() };
            }
            if (t.Kind == Tk.Ident && !IsReserved(t))
            {
                Next();
                var o = Next();
                if (o.Is("ON") || o.Is("OFF")) return new SetOptionStmt { Option = t.Text, On = o.Is("ON") };
                throw TsqlError.Syntax(o);
            }
            throw TsqlError.Syntax(t);
        }

        Stmt ExecStatement()
        {
            Next();
            if (AcceptOp("("))
            {
                var e = Expr();
                ExpectOp(")");
                return new ExecStrStmt { E = e };
            }
            var s = new ExecProcStmt();
            if (Peek().Kind == Tk.Var && Peek(1).IsOp("=")) { s.ReturnVar = UseVar(Next()); Next(); }
            int start = p;
            s.Name = DottedName();
            s.Written = string.Join(".", s.Name);
            if (!StartsArg(Peek())) return s;
            do
            {
                var a = new ExecArg();
                if (Peek().Kind == Tk.Var && Peek(1).IsOp("=")) { a.Name = Next().Text; Next(); }
                var v = Peek();
                if (v.Is("DEFAULT")) { Next(); a.Default = true; }
                else if (v.Kind == Tk.Var) { Next(); a.E = new VarRef { Name = UseVar(v), Line = v.Line }; }
                else if (v.Kind == Tk.Ident && v.Is("NULL")) { Next(); a.E = new Lit { Value = null, Type = TType.Null }; }
                else if (v.Kind == Tk.Ident && !IsReserved(v)) { Next(); a.E = StrLit(v.Text, true); }
                else if (v.Kind == Tk.Str || v.Kind == Tk.NStr || v.Kind == Tk.Num || v.Kind == Tk.Bin || v.IsOp("-") || v.IsOp("+")) a.E = Unary();
                else throw TsqlError.Syntax(v);
                if (Accept("OUTPUT") || Accept("OUT")) a.Output = true;
                s.Args.Add(a);
            } while (AcceptOp(","));
            return s;
        }

        bool StartsArg(Token t) =>
            t.Kind == Tk.Var || t.Kind == Tk.Str || t.Kind == Tk.NStr || t.Kind == Tk.Num || t.Kind == Tk.Bin || t.IsOp("-")
            || t.Is("NULL") || t.Is("DEFAULT") || (t.Kind == Tk.Ident && !IsReserved(t));

        Stmt RaiseStatement()
        {
            Next();
            ExpectOp("(");
            var s = new RaiseStmt { Msg = Expr() };
            ExpectOp(","); s.Severity = Expr();
            ExpectOp(","); s.State = Expr();
            while (AcceptOp(",")) s.Args.Add(Expr());
            ExpectOp(")");
            if (Accept("WITH"))
            {
                // NOWAIT, LOG and SETERROR are checked and dropped, so RaiseStmt carries none of
                // them. In SQL Server, SETERROR for instance sets @@ERROR.
                do { var o = Next(); if (!(o.Is("NOWAIT") || o.Is("LOG") || o.Is("SETERROR"))) throw TsqlError.Syntax(o); } while (AcceptOp(","));
            }
            return s;
        }

        Stmt InsertStatement()
        {
            Next();
            Accept("INTO");
            var s = new InsertStmt();
            // Only VALUES rows or a query are taken as the source. DEFAULT VALUES, INSERT ... EXEC
            // and an OUTPUT clause, which SQL Server allows, give a syntax error here.
            if (Peek().Kind == Tk.Var) s.TableVar = UseTableVar(Next()); else s.Table = DottedName();
            if (Peek().IsOp("(") && !Peek(1).Is("SELECT"))
            {
                Next();
                s.Cols = new List<string>();
                do s.Cols.Add(Name()); while (AcceptOp(","));
                ExpectOp(")");
            }
            if (Accept("VALUES"))
            {
                s.Values = new List<List<Expr>>();
                do
                {
                    ExpectOp("(");
                    var row = new List<Expr>();
                    do row.Add(Expr()); while (AcceptOp(","));
                    ExpectOp(")");
                    s.Values.Add(row);
                } while (AcceptOp(","));
            }
            else if (Peek().Is("SELECT") || Peek().IsOp("(")) s.Source = QueryExpr();
            else throw TsqlError.Syntax(Peek());
            return s;
        }

        Stmt UpdateStatement()
        {
            Next();
            var s = new UpdateStmt();
            if (Peek().Kind == Tk.Var) s.TargetVar = UseTableVar(Next()); else s.Target = DottedName();
            Expect("SET");
            do
            {
                var col = DottedName();
                ExpectOp("=");
                s.Sets.Add((col, Expr()));
            } while (AcceptOp(","));
            if (Accept("FROM")) s.From = FromList();
            if (Accept("WHERE")) s.Where = Expr();
            return s;
        }

        Stmt DeleteStatement()
        {
            Next();
            var s = new DeleteStmt();
            Accept("FROM");
            if (Peek().Kind == Tk.Var) s.TargetVar = UseTableVar(Next()); else s.Target = DottedName();
            if (Accept("FROM")) s.From = FromList();
            if (Accept("WHERE")) s.Where = Expr();
            return s;
        }

        Stmt CreateStatement()
        {
            Next();
            if (Accept("SCHEMA"))
            {
                var s = new CreateSchemaStmt { Name = Name() };
                // The AUTHORIZATION owner name is read and dropped, while SQL Server makes that
                // principal the schema's owner.
                if (Accept("AUTHORIZATION")) Name();
                return s;
            }
            // Only CREATE SCHEMA and CREATE TABLE are known; CREATE PROCEDURE, VIEW, FUNCTION and
            // other CREATE forms are syntax errors here.
            if (!Accept("TABLE")) throw TsqlError.Syntax(Peek());
            var c = new CreateTableStmt { Name = DottedName() };
            ExpectOp("(");
            do
            {
                var cd = ColumnDef(out var pk);
                if (cd != null) c.Cols.Add(cd);
                if (pk != null) c.PrimaryKey = pk;
            } while (AcceptOp(","));
            ExpectOp(")");
            return c;
        }

        // ---- queries ----
        Query QueryExpr()
        {
            Query left = QueryTerm();
            while (true)
            {
                // UNION, EXCEPT and INTERSECT share one level and bind left to right, so A UNION B
                // INTERSECT C becomes (A UNION B) INTERSECT C. SQL Server evaluates INTERSECT
                // first, giving A UNION (B INTERSECT C).
                string op = Peek().Is("UNION") ? "UNION" : Peek().Is("EXCEPT") ? "EXCEPT" : Peek().Is("INTERSECT") ? "INTERSECT" : null;
                if (op == null) return left;
                Next();
                bool all = Accept("ALL");
                left = new SetOpQ { L = left, R = QueryTerm(), Op = op, All = all };
            }
        }

        Query QueryTerm()
        {
            if (AcceptOp("(")) { var q = QueryExpr(); ExpectOp(")"); return q; }
            return SelectCore();
        }

        SelectCore SelectCore()
        {
            Expect("SELECT");
            var s = new SelectCore();
            if (Accept("DISTINCT")) s.Distinct = true; else Accept("ALL");
            if (Accept("TOP"))
            {
                // TOP ... PERCENT and WITH TIES are not recognised. In TOP 10 PERCENT x, the word
                // PERCENT is read as the first select item, a column named PERCENT with alias x.
                if (AcceptOp("(")) { s.Top = Expr(); ExpectOp(")"); } else s.Top = Primary();
            }
            do s.Items.Add(SelectItem()); while (AcceptOp(","));
            // SELECT ... INTO is refused as a syntax error, whereas SQL Server creates the new
            // table from the query.
            if (Peek().Is("INTO")) throw TsqlError.Syntax(Peek());
            if (Accept("FROM")) s.From = FromList();
            if (Accept("WHERE")) s.Where = Expr();
            if (Accept("GROUP")) { Expect("BY"); do s.GroupBy.Add(Expr()); while (AcceptOp(",")); }
            if (Accept("HAVING")) s.Having = Expr();
            return s;
        }

        SelItem SelectItem()
        {
            var t = Peek();
            if (t.Kind == Tk.Var && Peek(1).IsOp("="))
            {
                Next(); Next();
                return new SelItem { AssignVar = UseVar(t), E = Expr() };
            }
            if (t.IsOp("*")) { Next(); return new SelItem { E = new StarRef { Line = t.Line } }; }
            if (t.IsName)
            {
                int k = 0;
                while (Peek(k).IsName && Peek(k + 1).IsOp(".")) k += 2;
                if (k > 0 && Peek(k).IsOp("*"))
                {
                    var parts = new List<string>();
                    for (int i = 0; i < k; i += 2) parts.Add(Peek(i).Text);
                    p += k + 1;
                    return new SelItem { E = new StarRef { Qualifier = parts[parts.Count - 1], Line = t.Line } };
                }
                if (IsPlainName(t) && Peek(1).IsOp("=")) { Next(); Next(); return new SelItem { Alias = t.Text, E = Expr() }; }
            }
            var item = new SelItem { E = Expr() };
            if (Accept("AS"))
            {
                var a = Next();
                if (!(a.IsName || a.Kind == Tk.Str)) throw TsqlError.Syntax(a);
                item.Alias = a.Text;
            }
            else if (Peek().Kind == Tk.QIdent || Peek().Kind == Tk.Str || IsPlainName(Peek())) item.Alias = Next().Text;
            return item;
        }

        List<TableSrc> FromList()
        {
            var list = new List<TableSrc> { Joined() };
            while (AcceptOp(",")) list.Add(Joined());
            return list;
        }

        TableSrc Joined()
        {
            TableSrc left = PrimarySrc();
            while (true)
            {
                string kind;
                if (Accept("JOIN")) kind = "INNER";
                else if (Accept("INNER")) { Expect("JOIN"); kind = "INNER"; }
                else if (Accept("LEFT")) { Accept("OUTER"); Expect("JOIN"); kind = "LEFT"; }
                else if (Accept("RIGHT")) { Accept("OUTER"); Expect("JOIN"); kind = "RIGHT"; }
                else if (Accept("FULL")) { Accept("OUTER"); Expect("JOIN"); kind = "FULL"; }
                else if (Peek().Is("CROSS") && Peek(1).Is("JOIN")) { p += 2; kind = "CROSS"; }
                else return left;
                var j = new JoinSrc { L = left, R = PrimarySrc(), Kind = kind };
                if (kind != "CROSS") { Expect("ON"); j.On = Expr(); }
                left = j;
            }
        }

        TableSrc PrimarySrc()
        {
            TableSrc s;
            if (AcceptOp("("))
            {
                if (Peek().Is("SELECT") || Peek().IsOp("("))
                {
                    var q = QueryExpr();
                    ExpectOp(")");
                    s = new DerivedSrc { Q = q };
                }
                else { var inner = Joined(); ExpectOp(")"); return inner; }
            }
            else if (Peek().Kind == Tk.Var) s = new VarSrc { Var = UseTableVar(Next()) };
            else s = new NamedSrc { Parts = DottedName() };
            if (Accept("AS")) s.Alias = Name();
            else if (IsPlainName(Peek())) s.Alias = Next().Text;
            // Table hints in WITH (...) are skipped by bracket depth and not kept, while SQL
            // Server applies them.
            if (Peek().Is("WITH") && Peek(1).IsOp("(")) { p++; SkipParens(); }
            if (s is DerivedSrc && s.Alias == null) throw TsqlError.Syntax(Peek());
            return s;
        }

        // ---- expressions ----
        public Expr Expr()
        {
            var l = AndExpr();
            while (Peek().Is("OR")) { int line = Next().Line; l = new Binary { Op = "OR", L = l, R = AndExpr(), Line = line }; }
            return l;
        }

        Expr AndExpr()
        {
            var l = NotExpr();
            while (Peek().Is("AND")) { int line = Next().Line; l = new Binary { Op = "AND", L = l, R = NotExpr(), Line = line }; }
            return l;
        }

        Expr NotExpr()
        {
            if (Peek().Is("NOT")) { int line = Next().Line; return new Unary { Op = "NOT", E = NotExpr(), Line = line }; }
            return Predicate();
        }

        static readonly HashSet<string> CmpOps = new HashSet<string> { "=", "<>", "!=", "<", ">", "<=", ">=", "!<", "!>" };

        Expr Predicate()
        {
            var t = Peek();
            if (t.Is("EXISTS"))
            {
                Next(); ExpectOp("(");
                var q = QueryExpr();
                ExpectOp(")");
                return new ExistsX { Sub = q, Line = t.Line };
            }
            var l = AddExpr();
            var o = Peek();
            if (o.Kind == Tk.Op && CmpOps.Contains(o.Text)) { Next(); return new Binary { Op = o.Text, L = l, R = AddExpr(), Line = o.Line }; }
            if (o.Is("IS"))
            {
                Next();
                bool not = Accept("NOT");
                Expect("NULL");
                return new IsNullX { E = l, Not = not, Line = o.Line };
            }
            bool neg = false;
            if (o.Is("NOT") && (Peek(1).Is("LIKE") || Peek(1).Is("IN") || Peek(1).Is("BETWEEN"))) { Next(); neg = true; o = Peek(); }
            if (Accept("LIKE"))
            {
                var lk = new LikeX { E = l, Pattern = AddExpr(), Not = neg, Line = o.Line };
                if (Accept("ESCAPE")) lk.Escape = AddExpr();
                return lk;
            }
            if (Accept("IN"))
            {
                ExpectOp("(");
                var ix = new InX { E = l, Not = neg, Line = o.Line };
                if (Peek().Is("SELECT")) ix.Sub = QueryExpr();
                else { ix.List = new List<Expr>(); do ix.List.Add(Expr()); while (AcceptOp(",")); }
                ExpectOp(")");
                return ix;
            }
            if (Accept("BETWEEN"))
            {
                var lo = AddExpr(); Expect("AND");
                return new BetweenX { E = l, Lo = lo, Hi = AddExpr(), Not = neg, Line = o.Line };
            }
            if (neg) throw TsqlError.Syntax(o);
            return l;
        }

        Expr AddExpr()
        {
            var l = MulExpr();
            while (true)
            {
                var o = Peek();
                if (o.Kind == Tk.Op && (o.Text == "+" || o.Text == "-" || o.Text == "&" || o.Text == "|" || o.Text == "^"))
                { Next(); l = new Binary { Op = o.Text, L = l, R = MulExpr(), Line = o.Line }; }
                else return l;
            }
        }

        Expr MulExpr()
        {
            var l = Unary();
            while (true)
            {
                var o = Peek();
                if (o.Kind == Tk.Op && (o.Text == "*" || o.Text == "/" || o.Text == "%"))
                { Next(); l = new Binary { Op = o.Text, L = l, R = Unary(), Line = o.Line }; }
                else return l;
            }
        }

        Expr Unary()
        {
            var t = Peek();
            if (t.IsOp("-") || t.IsOp("+") || t.IsOp("~"))
            {
                Next();
                var e = Unary();
                if (t.Text == "+") return e;
                if (t.Text == "-" && e is Lit lit && lit.Value != null && lit.Type.IsNumber)
                {
                    lit.Value = lit.Value switch { int i => (object)(-i), long l => -l, decimal m => -m, double d => -d, _ => lit.Value };
                    return lit;
                }
                return new Unary { Op = t.Text, E = e, Line = t.Line };
            }
            return Primary();
        }

        static Lit StrLit(string s, bool unicode) =>
            new Lit { Value = s, Type = TType.Of(unicode ? SqlType.NVarChar : SqlType.VarChar, Math.Max(1, s.Length)) };

        Expr Primary()
        {
            var t = Peek();
            switch (t.Kind)
            {
                case Tk.Num:
                    {
                        Next();
                        string s = t.Text;
                        if (s.IndexOf('e') >= 0 || s.IndexOf('E') >= 0)
                            return new Lit { Value = double.Parse(s, CultureInfo.InvariantCulture), Type = TType.Float, Line = t.Line };
                        if (s.IndexOf('.') >= 0)
                            return new Lit { Value = decimal.Parse(s, CultureInfo.InvariantCulture), Type = TType.Decimal, Line = t.Line };
                        if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int i)) return new Lit { Value = i, Type = TType.Int, Line = t.Line };
                        return new Lit { Value = decimal.Parse(s, CultureInfo.InvariantCulture), Type = TType.Decimal, Line = t.Line };
                    }
                case Tk.Str: Next(); { var l = StrLit(t.Text, false); l.Line = t.Line; return l; }
                case Tk.NStr: Next(); { var l = StrLit(t.Text, true); l.Line = t.Line; return l; }
                case Tk.Bin:
                    {
                        Next();
                        string h = t.Text.Length % 2 == 1 ? "0" + t.Text : t.Text;
                        return new Lit { Value = Convert.FromHexString(h), Type = TType.Of(SqlType.VarBinary, Math.Max(1, h.Length / 2)), Line = t.Line };
                    }
                case Tk.Var: Next(); return new VarRef { Name = UseVar(t), Line = t.Line };
                case Tk.SysVar: Next(); return new VarRef { Name = t.Text, Line = t.Line };
                case Tk.Op:
                    if (t.IsOp("("))
                    {
                        Next();
                        if (Peek().Is("SELECT"))
                        {
                            var q = QueryExpr();
                            ExpectOp(")");
                            return new SubqX { Q = q, Line = t.Line };
                        }
                        var e = Expr();
                        ExpectOp(")");
                        return e;
                    }
                    throw TsqlError.Syntax(t);
                case Tk.Ident:
                case Tk.QIdent:
                    break;
                default: throw TsqlError.Syntax(t);
            }
            if (t.Kind == Tk.Ident)
            {
                string u = t.Text.ToUpperInvariant();
                switch (u)
                {
                    case "NULL": Next(); return new Lit { Value = null, Type = TType.Null, Line = t.Line };
                    case "CASE": return CaseExpr();
                    case "CAST":
                        {
                            Next(); ExpectOp("(");
                            var e = Expr(); Expect("AS");
                            var ty = ParseType(true);
                            ExpectOp(")");
                            return new CastX { E = e, To = ty, Line = t.Line };
                        }
                    case "CONVERT":
                        {
                            Next(); ExpectOp("(");
                            var ty = ParseType(true); ExpectOp(",");
                            var c = new CastX { To = ty, E = Expr(), Line = t.Line };
                            if (AcceptOp(",")) c.Style = Expr();
                            ExpectOp(")");
                            return c;
                        }
                    case "CURRENT_TIMESTAMP": case "SYSTEM_USER": case "SESSION_USER": case "USER":
                        Next(); return new FuncX { Name = new[] { u }, Line = t.Line };
                }
                if (IsReserved(t)) throw TsqlError.Syntax(t);
            }
            var parts = DottedName();
            if (Peek().IsOp("("))
            {
                Next();
                var f = new FuncX { Name = parts, Line = t.Line };
                if (AcceptOp("*")) f.Star = true;
                else if (!Peek().IsOp(")"))
                {
                    if (Accept("DISTINCT")) f.Distinct = true;
                    do f.Args.Add(Expr()); while (AcceptOp(","));
                }
                ExpectOp(")");
                return f;
            }
            return new ColRef { Parts = parts, Line = t.Line };
        }

        Expr CaseExpr()
        {
            var t = Next();
            var c = new CaseX { Line = t.Line };
            if (!Peek().Is("WHEN")) c.Operand = Expr();
            while (Accept("WHEN"))
            {
                var w = Expr();
                Expect("THEN");
                c.Whens.Add((w, Expr()));
            }
            if (c.Whens.Count == 0) throw TsqlError.Syntax(Peek());
            if (Accept("ELSE")) c.Else = Expr();
            Expect("END");
            return c;
        }
    }
}
