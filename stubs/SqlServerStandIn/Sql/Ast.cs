// Part of the SQL Server stand-in: the syntax tree of the T-SQL subset the engine runs.
using System.Collections.Generic;

namespace SqlServerStandIn.Sql
{
    abstract class Expr { public int Line; }
    sealed class Lit : Expr { public object Value; public TType Type; }
    sealed class VarRef : Expr { public string Name; }
    sealed class ColRef : Expr { public string[] Parts; }
    sealed class StarRef : Expr { public string Qualifier; }
    sealed class Unary : Expr { public string Op; public Expr E; }
    sealed class Binary : Expr { public string Op; public Expr L, R; }
    sealed class IsNullX : Expr { public Expr E; public bool Not; }
    sealed class LikeX : Expr { public Expr E, Pattern, Escape; public bool Not; }
    sealed class InX : Expr { public Expr E; public List<Expr> List; public Query Sub; public bool Not; }
    sealed class BetweenX : Expr { public Expr E, Lo, Hi; public bool Not; }
    sealed class ExistsX : Expr { public Query Sub; }
    sealed class CaseX : Expr { public Expr Operand; public List<(Expr When, Expr Then)> Whens = new List<(Expr, Expr)>(); public Expr Else; }
    sealed class FuncX : Expr { public string[] Name; public List<Expr> Args = new List<Expr>(); public bool Star, Distinct; }
    sealed class CastX : Expr { public Expr E; public TType To; public Expr Style; }
    sealed class SubqX : Expr { public Query Q; }

    abstract class Query { }
    sealed class SelectCore : Query
    {
        public bool Distinct; public Expr Top;
        public List<SelItem> Items = new List<SelItem>();
        public List<TableSrc> From = new List<TableSrc>();
        public Expr Where, Having; public List<Expr> GroupBy = new List<Expr>();
    }
    sealed class SetOpQ : Query { public Query L, R; public string Op; public bool All; }
    sealed class SelItem { public Expr E; public string Alias; public string AssignVar; }
    sealed class OrderItem { public Expr E; public bool Desc; }

    abstract class TableSrc { public string Alias; }
    sealed class NamedSrc : TableSrc { public string[] Parts; }
    sealed class VarSrc : TableSrc { public string Var; }
    sealed class DerivedSrc : TableSrc { public Query Q; }
    sealed class JoinSrc : TableSrc { public TableSrc L, R; public string Kind; public Expr On; }

    abstract class Stmt { public int Line; }
    sealed class SelectStmt : Stmt { public Query Q; public List<OrderItem> OrderBy = new List<OrderItem>(); }
    /// <summary>
    /// Only NOT NULL, IDENTITY, PRIMARY KEY and DEFAULT are kept for a column; no identity seed or
    /// increment, collation, CHECK or foreign key.
    /// </summary>
    sealed class ColDef { public string Name; public TType Type; public bool NotNull, Identity, PrimaryKey; public Expr Default; }
    sealed class DeclVar { public string Name; public TType Type; public Expr Init; public List<ColDef> TableCols; }
    sealed class DeclareStmt : Stmt { public List<DeclVar> Vars = new List<DeclVar>(); }
    sealed class SetVarStmt : Stmt { public string Var; public string Op; public Expr E; }
    sealed class SetOptionStmt : Stmt { public string Option; public bool On; }
    sealed class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }
    sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    sealed class TryStmt : Stmt { public BlockStmt Try, Catch; }
    sealed class PrintStmt : Stmt { public Expr E; }
    sealed class ExecArg { public string Name; public Expr E; public bool Output, Default; }
    sealed class ExecProcStmt : Stmt { public string[] Name; public string Written; public List<ExecArg> Args = new List<ExecArg>(); public string ReturnVar; }
    sealed class ExecStrStmt : Stmt { public Expr E; }
    sealed class RaiseStmt : Stmt { public Expr Msg, Severity, State; public List<Expr> Args = new List<Expr>(); }
    sealed class ReturnStmt : Stmt { public Expr E; }
    sealed class UseStmt : Stmt { public string Db; }
    /// <summary>
    /// A transaction statement keeps only its kind; no transaction or savepoint name is kept.
    /// </summary>
    sealed class TranStmt : Stmt { public string Kind; }
    sealed class InsertStmt : Stmt
    {
        public string[] Table; public string TableVar; public List<string> Cols;
        public List<List<Expr>> Values; public Query Source;
    }
    sealed class UpdateStmt : Stmt
    {
        public string[] Target; public string TargetVar;
        public List<(string[] Col, Expr E)> Sets = new List<(string[], Expr)>();
        public List<TableSrc> From; public Expr Where;
    }
    sealed class DeleteStmt : Stmt { public string[] Target; public string TargetVar; public List<TableSrc> From; public Expr Where; }
    sealed class KeyStmt : Stmt { public bool Open, All; public string Key, Certificate; }
    sealed class CreateTableStmt : Stmt { public string[] Name; public List<ColDef> Cols = new List<ColDef>(); public List<string> PrimaryKey; }
    sealed class DropTableStmt : Stmt { public string[] Name; public bool IfExists; }
    sealed class TruncateStmt : Stmt { public string[] Name; }
    sealed class CreateSchemaStmt : Stmt { public string Name; }
}
