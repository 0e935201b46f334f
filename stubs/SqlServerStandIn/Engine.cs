// Stand-in for SQL Server: the boundary between the TDS front end (Tds/) and the statement engine
// (Sql/). The front end decodes requests into these calls and encodes what the sink receives.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>SQL Server types that travel on the wire (COLMETADATA, RPC parameters, RETURNVALUE).</summary>
    public enum SqlType { Bit, TinyInt, SmallInt, Int, BigInt, Float, Decimal, DateTime, DateTimeOffset, NVarChar, VarChar, Char, NChar, VarBinary, UniqueIdentifier, SqlVariant }

    /// <summary>A typed value. Value is null for SQL NULL, else one of: bool, byte, short, int, long, double,
    /// decimal, DateTime, DateTimeOffset, string, byte[], Guid. A SqlVariant keeps the CLR type of what was stored.</summary>
    public sealed class SqlValue
    {
        public SqlType Type;
        public object Value;
        public int Length = -1;          // declared length for (n)(var)char/varbinary; -1 = max
        public SqlValue(SqlType type, object value) { Type = type; Value = value; }
    }

    public sealed class Column
    {
        public string Name;
        public SqlType Type;
        public int Length = -1;          // -1 = max
        public Column(string name, SqlType type, int length = -1) { Name = name; Type = type; Length = length; }
    }

    public sealed class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>A parameter of an RPC call or of sp_executesql. Name keeps its '@'. For OUTPUT
    /// parameters the engine sets Value (and Type if it changes) before the call returns.</summary>
    public sealed class Parameter
    {
        public string Name;
        public SqlValue Value;
        public bool IsOutput;
    }

    /// <summary>What a batch or procedure sends back, in order.</summary>
    public interface IResultSink
    {
        void Info(string message, int number = 0, byte state = 1, byte severity = 0, int line = 1);
        void Error(string message, int number = 50000, byte state = 1, byte severity = 16, int line = 1);
        void Rows(ResultSet rs);                 // a result set; a DONE with its row count follows
        void RowCount(long count);               // DONE(INPROC) with a count after INSERT/UPDATE/DELETE
        void EnvDatabase(string newDatabase);    // USE changed the current database
    }

    /// <summary>One client connection's state.</summary>
    public sealed class Session
    {
        public string Database = "master";
        public string Login = "";
        public string ServerName = "";
        public string HostName = "";
        public string AppName = "";
        public object EngineState;               // owned by the engine
    }

    public interface IEngine
    {
        /// <summary>Opens (creating if needed) the database named in LOGIN7 or USE; false if it cannot.</summary>
        bool UseDatabase(Session session, string database);

        /// <summary>Runs a T-SQL batch (a SQL batch request, or sp_executesql's statement with its parameters).</summary>
        void ExecuteBatch(Session session, string sql, IList<Parameter> parameters, IResultSink sink);

        /// <summary>Runs a stored procedure called by RPC name; returns its return status.</summary>
        int ExecuteProcedure(Session session, string name, IList<Parameter> parameters, IResultSink sink);
    }
}
