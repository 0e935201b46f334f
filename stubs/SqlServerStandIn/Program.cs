// Stand-in for SQL Server: the program; listens on 127.0.0.1 and serves each TDS connection on its own thread.
// The statements go to the engine in Sql/, which keeps its databases in the data folder.
//
// Usage: SqlServerStandIn --port <port> --data <folder> [--verbose]
//   e.g. dotnet run --project stubs/SqlServerStandIn -- --port 14330 --data /tmp/sqldata
//   Clients connect with Data Source=127.0.0.1,<port>. --verbose logs one line per connection and request to stderr.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SqlServerStandIn.Tds;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string dataFolder = null;
            bool verbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else if (args[i] == "--data" && i + 1 < args.Length) dataFolder = args[++i];
                else if (args[i] == "--verbose") verbose = true;
                else { port = 0; break; }
            }
            if (port <= 0 || port > 65535 || dataFolder == null)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn --port <port> --data <folder> [--verbose]");
                return 2;
            }

            Directory.CreateDirectory(dataFolder);
            IEngine engine = new Sql.SqlEngine(dataFolder);
            var certificate = CreateCertificate();
            Action<string> log = verbose ? line => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}") : null;

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}, data in {Path.GetFullPath(dataFolder)}");
            int spid = 51;
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { continue; }   // a client that gave up before it was accepted
                var connection = new Connection(client, engine, certificate, log, (ushort)spid);
                spid = spid == ushort.MaxValue ? 51 : spid + 1;
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>A self-signed RSA certificate for the TLS handshake (clients say TrustServerCertificate=True),
        /// re-imported from PFX so that SslStream can use its private key.</summary>
        private static X509Certificate2 CreateCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=SqlServerStandIn", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
