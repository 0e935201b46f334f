// Stand-in for SQL Server: the loop of one client connection.
// PRELOGIN, TLS, LOGIN7, then SQL batches, RPCs and attentions, over MARS sessions after the login when the client
// asked for MARS. A reader thread takes packets off the wire while the connection's thread runs one request at a
// time on the engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SqlServerStandIn.Tds
{
    /// <summary>
    /// Serves one client connection over TDS: it answers PRELOGIN, wraps the stream in TLS when
    /// agreed, accepts LOGIN7, then passes SQL batches and RPCs to the engine one at a time. A
    /// background reader thread splits incoming bytes into messages, through SmpMux once MARS is
    /// on, and queues them while Run's thread handles them in order and writes the replies.
    /// Attention counts shared under a lock let a cancel that arrives during a request replace that
    /// request's answer with an attention acknowledgement.
    /// </summary>
    internal sealed class Connection
    {
        private const byte EncryptOff = 0, EncryptOn = 1, EncryptNotSupported = 2, EncryptRequired = 3;
        private const int LoginPacketSize = 4096;

        private readonly TcpClient client;
        private readonly IEngine engine;
        private readonly X509Certificate2 certificate;
        private readonly Action<string> log;
        private readonly ushort spid;
        private readonly Session session = new Session();
        private readonly TdsPackets packets = new TdsPackets();   // the message stream before the login and without MARS
        private readonly Dictionary<ushort, int> attentionsArrived = new Dictionary<ushort, int>();   // by the reader, per session
        private readonly Dictionary<ushort, int> attentionsAnswered = new Dictionary<ushort, int>();  // answered before their turn
        private Stream stream;
        private SmpMux mux;                 // MARS sessions after the login, or null
        private bool mars;                  // agreed in PRELOGIN
        private int packetSize = LoginPacketSize;
        private string loginDatabase, clientDatabase;

        public Connection(TcpClient client, IEngine engine, X509Certificate2 certificate, Action<string> log, ushort spid)
        {
            this.client = client;
            this.engine = engine;
            this.certificate = certificate;
            this.log = log;
            this.spid = spid;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    client.NoDelay = true;   // small SMP acknowledgements and packets must not wait for Nagle's algorithm
                    if (!PreLogin() || !Login()) return;
                    var requests = new BlockingCollection<(ushort Sid, TdsMessage Message)>();
                    new Thread(() => Receive(requests)) { IsBackground = true }.Start();
                    foreach (var (sid, message) in requests.GetConsumingEnumerable()) Handle(sid, message);
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[{spid}] dropped: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>The reader thread: queues whole messages, counts attentions as they arrive.</summary>
        private void Receive(BlockingCollection<(ushort, TdsMessage)> requests)
        {
            try
            {
                var buffer = new byte[65536];
                for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    List<(ushort Sid, TdsMessage Message)> messages;
                    if (mux != null) lock (mux) messages = mux.Receive(buffer.AsSpan(0, n));
                    else messages = packets.Add(buffer.AsSpan(0, n)).Select(m => ((ushort)0, m)).ToList();
                    foreach (var item in messages)
                    {
                        if (item.Message.Type == TdsPackets.Attention)
                            lock (attentionsArrived) attentionsArrived[item.Sid] = attentionsArrived.GetValueOrDefault(item.Sid) + 1;
                        requests.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is not IOException && ex is not ObjectDisposedException)   // those: the client went away
                    log?.Invoke($"[{spid}] dropped: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                requests.CompleteAdding();
            }
        }

        /// <summary>PRELOGIN answer, then the TLS handshake inside PRELOGIN packets when encryption was agreed.</summary>
        private bool PreLogin()
        {
            var network = client.GetStream();
            var message = ReadMessage(network);
            if (message == null) return false;
            if (message.Type != TdsPackets.PreLogin) throw new InvalidDataException($"Expected PRELOGIN, got packet type {message.Type}.");

            var options = RequestDecoder.PreLogin(message.Payload);
            byte clientEncrypt = options.TryGetValue(1, out var e) && e.Length > 0 ? e[0] : EncryptOff;
            // The answer is never ENCRYPT_OFF: a client that sends OFF gets ENCRYPT_REQ and must
            // encrypt the whole session, whereas SQL Server without forced encryption answers OFF
            // and encrypts only the login exchange.
            byte encrypt = clientEncrypt == EncryptNotSupported ? EncryptNotSupported : clientEncrypt == EncryptOff ? EncryptRequired : EncryptOn;
            mars = options.TryGetValue(4, out var m) && m.Length > 0 && m[0] == 1;

            var answer = new List<(byte Token, byte[] Data)>
            {
                (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),   // VERSION 15.0.2000
                (1, new[] { encrypt }),                          // ENCRYPTION
                (2, new byte[] { 0 }),                           // INSTOPT: the default instance
                (3, Array.Empty<byte>()),                        // THREADID
                (4, new[] { mars ? (byte)1 : (byte)0 }),         // MARS
            };
            var payload = new MemoryStream();
            int offset = answer.Count * 5 + 1;
            foreach (var (token, data) in answer)
            {
                payload.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length });
                offset += data.Length;
            }
            payload.WriteByte(0xFF);
            foreach (var (_, data) in answer) payload.Write(data);
            foreach (var packet in TdsPackets.Split(TdsPackets.Reply, payload.ToArray(), 0, (int)payload.Length, LoginPacketSize, spid)) network.Write(packet);

            stream = network;
            if (encrypt != EncryptNotSupported)
            {
                var adapter = new TlsAdapter(network);
                var ssl = new SslStream(adapter);
                ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    ClientCertificateRequired = false,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                });
                adapter.Handshaking = false;
                stream = ssl;
            }
            return true;
        }

        /// <summary>LOGIN7 (SQL login or integrated security, accepted as sent): open the database and answer.</summary>
        private bool Login()
        {
            var message = ReadMessage(stream);
            if (message == null) return false;
            if (message.Type != TdsPackets.Login7) throw new InvalidDataException($"Expected LOGIN7, got packet type {message.Type}.");
            var login = RequestDecoder.Login(message.Payload);
            session.Login = login.IntegratedSecurity ? $"{Environment.UserDomainName}\\{Environment.UserName}" : login.UserName;
            session.HostName = login.HostName;
            session.AppName = login.AppName;
            session.ServerName = login.ServerName;
            string database = string.IsNullOrEmpty(login.Database) ? "master" : login.Database;
            log?.Invoke($"[{spid}] login {session.Login} from {login.HostName} ({login.AppName}) to {login.ServerName}, database {database}{(mars ? ", MARS" : "")}");

            var writer = new TokenWriter();
            if (!engine.UseDatabase(session, database))
            {
                writer.Message(true, 4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", session.ServerName, "", 1);
                writer.Message(true, 18456, 1, 14, $"Login failed for user '{session.Login}'.", session.ServerName, "", 1);
                writer.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
                Send(0, writer);
                return false;
            }
            loginDatabase = clientDatabase = database;
            writer.EnvChange(1, database, "master");
            writer.Message(false, 5701, 2, 0, $"Changed database context to '{database}'.", session.ServerName, "", 1);
            writer.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
            writer.EnvChange(2, "us_english", "");
            writer.Message(false, 5703, 1, 0, "Changed language setting to us_english.", session.ServerName, "", 1);
            writer.LoginAck();
            int requested = login.PacketSize == 0 ? LoginPacketSize : Math.Clamp(login.PacketSize, 512, 32767);
            writer.EnvChange(4, requested.ToString(), LoginPacketSize.ToString());
            writer.DoneToken(TokenWriter.Done, 0, 0, 0);
            Send(0, writer);
            packetSize = requested;
            if (mars) mux = new SmpMux(stream);   // the client starts SMP framing after the login
            return true;
        }

        /// <summary>Reads until one whole message is there (before the reader thread starts); null at end of stream.</summary>
        private TdsMessage ReadMessage(Stream from)
        {
            var buffer = new byte[8192];
            while (true)
            {
                int n = from.Read(buffer, 0, buffer.Length);
                if (n == 0) return null;
                var messages = packets.Add(buffer.AsSpan(0, n));
                if (messages.Count > 0) return messages[0];
            }
        }

        private void Handle(ushort sid, TdsMessage message)
        {
            var writer = new TokenWriter();
            if (message.Type == TdsPackets.Attention)
            {
                if (attentionsAnswered.GetValueOrDefault(sid) > 0) { attentionsAnswered[sid]--; return; }
                lock (attentionsArrived) attentionsArrived[sid]--;
                log?.Invoke($"[{spid}:{sid}] attention");
                writer.DoneToken(TokenWriter.Done, TokenWriter.DoneAttention, 0, 0);
                Send(sid, writer);
                return;
            }

            string reset = "";
            if ((message.Status & (TdsPackets.StatusResetConnection | TdsPackets.StatusResetConnectionSkipTran)) != 0)
            {
                reset = "(reset) ";
                engine.UseDatabase(session, loginDatabase);
                clientDatabase = loginDatabase;
                writer.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
            }
            var sink = new ResponseSink(writer, session.ServerName, clientDatabase);
            switch (message.Type)
            {
                case TdsPackets.SqlBatch:
                    string sql = RequestDecoder.SqlBatch(message.Payload);
                    log?.Invoke($"[{spid}:{sid}] {reset}batch: {Shorten(sql)}");
                    Execute(sink, () => engine.ExecuteBatch(session, sql, new List<Parameter>(), sink));
                    sink.EndBatch();
                    break;
                case TdsPackets.Rpc:
                    List<RpcCall> calls;
                    try { calls = RequestDecoder.Rpc(message.Payload); }
                    catch (Exception ex)
                    {
                        log?.Invoke($"[{spid}:{sid}] {reset}rpc not understood: {ex.Message}");
                        sink.Error($"The stand-in could not read the RPC request: {ex.Message}");
                        sink.EndBatch();
                        break;
                    }
                    for (int i = 0; i < calls.Count; i++)
                    {
                        var call = calls[i];
                        sink.BeginProcedure(call.ProcName);
                        int status = 0;
                        if (call.ProcName != null)
                        {
                            log?.Invoke($"[{spid}:{sid}] {reset}rpc {call.ProcName} ({call.Parameters.Count} parameters)");
                            Execute(sink, () => status = engine.ExecuteProcedure(session, call.ProcName, call.Parameters, sink));
                        }
                        else if (call.ProcId == 10 && call.Parameters.Count > 0)   // sp_executesql @stmt, @params, values...
                        {
                            string statement = (string)call.Parameters[0].Value.Value;
                            log?.Invoke($"[{spid}:{sid}] {reset}sp_executesql: {Shorten(statement)}");
                            Execute(sink, () => engine.ExecuteBatch(session, statement, call.Parameters.Skip(2).ToList(), sink));
                        }
                        else
                        {
                            log?.Invoke($"[{spid}:{sid}] {reset}rpc procedure id {call.ProcId}");
                            // Any RPC sent by procedure id other than 10 (sp_executesql), such as
                            // sp_prepare or sp_execute, gets error 2812 here, whereas SQL Server
                            // runs those built-in procedures.
                            sink.Error($"The stand-in does not handle RPC procedure id {call.ProcId}.", 2812, 62, 16);
                        }
                        sink.EndProcedure(status, call.Parameters, i < calls.Count - 1);
                        reset = "";
                    }
                    break;
                default:
                    throw new InvalidDataException($"Unexpected packet type {message.Type}.");
            }

            bool cancelled;
            lock (attentionsArrived)
            {
                cancelled = attentionsArrived.GetValueOrDefault(sid) > 0;
                if (cancelled) attentionsArrived[sid]--;
            }
            if (cancelled)
            {
                // The client cancelled while the engine ran: the answer is only the acknowledgement.
                log?.Invoke($"[{spid}:{sid}] attention: answer dropped");
                attentionsAnswered[sid] = attentionsAnswered.GetValueOrDefault(sid) + 1;
                writer = new TokenWriter();
                writer.DoneToken(TokenWriter.Done, TokenWriter.DoneAttention, 0, 0);
            }
            else clientDatabase = sink.ClientDatabase;
            Send(sid, writer);
        }

        /// <summary>Runs an engine call; an exception becomes an error message for the client.</summary>
        private static void Execute(ResponseSink sink, Action call)
        {
            try { call(); }
            catch (Exception ex) { sink.Error($"Stand-in engine failure: {ex.Message}"); }
        }

        private void Send(ushort sid, TokenWriter writer)
        {
            var packetList = TdsPackets.Split(TdsPackets.Reply, writer.Stream.GetBuffer(), 0, (int)writer.Stream.Length, packetSize, spid);
            if (mux == null) { foreach (var packet in packetList) stream.Write(packet); return; }
            lock (mux) mux.Send(sid, packetList);
        }

        private static string Shorten(string sql)
        {
            sql = string.Join(" ", sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql;
        }
    }
}
