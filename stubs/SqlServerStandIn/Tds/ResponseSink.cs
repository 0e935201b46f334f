// Stand-in for SQL Server: turns what the engine reports (IResultSink) into TDS response tokens.
// Each statement ends with DONE (batch) or DONEINPROC (RPC), each procedure call with RETURNSTATUS, RETURNVALUEs
// and DONEPROC; only the last DONE of a response goes without DONE_MORE.
using System.Collections.Generic;

namespace SqlServerStandIn.Tds
{
    internal sealed class ResponseSink : IResultSink
    {
        private readonly TokenWriter writer;
        private readonly string serverName;
        private string procName = "";
        private byte doneToken = TokenWriter.Done;
        private bool hasDone;             // a statement's DONE is held back until we know whether more follows
        private ushort doneStatus, doneCommand;
        private long doneCount;
        private bool errorSinceDone;

        public ResponseSink(TokenWriter writer, string serverName, string clientDatabase)
        {
            this.writer = writer;
            this.serverName = serverName;
            ClientDatabase = clientDatabase;
        }

        /// <summary>The database the client was last told about (ENVCHANGE).</summary>
        public string ClientDatabase { get; private set; }

        public void Info(string message, int number = 0, byte state = 1, byte severity = 0, int line = 1)
        {
            FlushDone();
            writer.Message(false, number, state, severity, message, serverName, procName, line);
        }

        public void Error(string message, int number = 50000, byte state = 1, byte severity = 16, int line = 1)
        {
            FlushDone();
            writer.Message(true, number, state, severity, message, serverName, procName, line);
            errorSinceDone = true;
        }

        public void Rows(ResultSet rs)
        {
            FlushDone();
            long mark = writer.Stream.Length;
            try { writer.ResultSet(rs); }
            catch { writer.Stream.SetLength(mark); throw; }
            HoldDone(TokenWriter.CommandSelect, rs.Rows.Count);
        }

        public void RowCount(long count)
        {
            FlushDone();
            HoldDone(TokenWriter.CommandInsert, count);
        }

        public void EnvDatabase(string newDatabase)
        {
            FlushDone();
            writer.EnvChange(1, newDatabase, ClientDatabase);
            writer.Message(false, 5701, 2, 0, $"Changed database context to '{newDatabase}'.", serverName, procName, 1);
            ClientDatabase = newDatabase;
        }

        /// <summary>Starts one procedure call of an RPC request: statements now end with DONEINPROC.</summary>
        public void BeginProcedure(string name)
        {
            procName = name ?? "";
            doneToken = TokenWriter.DoneInProc;
        }

        /// <summary>Ends a SQL batch with a DONE that has no DONE_MORE.</summary>
        public void EndBatch()
        {
            if (hasDone) writer.DoneToken(TokenWriter.Done, doneStatus, doneCommand, doneCount);
            else writer.DoneToken(TokenWriter.Done, errorSinceDone ? TokenWriter.DoneError : (ushort)0, 0, 0);
            hasDone = errorSinceDone = false;
        }

        /// <summary>Ends a procedure call: RETURNSTATUS, a RETURNVALUE per OUTPUT parameter, DONEPROC
        /// (with DONE_MORE when another call of the same request follows).</summary>
        public void EndProcedure(int returnStatus, IList<Parameter> parameters, bool more)
        {
            FlushDone();
            writer.ReturnStatus(returnStatus);
            for (int i = 0; i < parameters.Count; i++)
                if (parameters[i].IsOutput) writer.ReturnValue(i, parameters[i].Name, parameters[i].Value);
            ushort status = (ushort)((more ? TokenWriter.DoneMore : 0) | (errorSinceDone ? TokenWriter.DoneError : 0));
            writer.DoneToken(TokenWriter.DoneProc, status, 0, 0);
            errorSinceDone = false;
            procName = "";
            doneToken = TokenWriter.Done;
        }

        private void HoldDone(ushort command, long count)
        {
            hasDone = true;
            doneStatus = (ushort)(TokenWriter.DoneCount | (errorSinceDone ? TokenWriter.DoneError : 0));
            doneCommand = command;
            doneCount = count;
            errorSinceDone = false;
        }

        private void FlushDone()
        {
            if (!hasDone) return;
            writer.DoneToken(doneToken, (ushort)(doneStatus | TokenWriter.DoneMore), doneCommand, doneCount);
            hasDone = false;
        }
    }
}
