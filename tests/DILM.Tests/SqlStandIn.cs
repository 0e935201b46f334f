using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.SqlClient;

namespace DILM.Tests
{
    /// <summary>
    /// The SQL Server stand-in of stubs/ (built with the solution), started on a free loopback port
    /// with its own data folder, and the client set-up integrated security needs here.
    /// </summary>
    public class SqlStandIn : IDisposable
    {
        private readonly Process process;
        public readonly string Server;
        public readonly string DataFolder = TestFolders.New();

        /// <summary>With the thread pool's default minimum (one thread a core) the client under Mono stalled for
        /// seconds between requests once many connections were open (002 leaves its connections open); a larger
        /// minimum removes the stalls.</summary>
        static SqlStandIn()
        {
            ThreadPool.SetMinThreads(64, 64);
        }

        public SqlStandIn()
        {
            // gss-ntlmssp makes the NTLM token of Integrated Security from this user file.
            if (Environment.GetEnvironmentVariable("NTLM_USER_FILE") == null)
            {
                string users = Path.Combine(TestFolders.New(), "ntlm_users");
                File.WriteAllText(users, "DILM:tester:tester\n");
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", users);
            }

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = "127.0.0.1," + port;

            string dll = Path.Combine(Repository, "stubs", "SqlServerStandIn", "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{DataFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (process.StandardOutput.ReadLine() == null)   // "... listening on ..."
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + dll);
        }

        private static string Repository
        {
            get
            {
                string folder = Path.GetDirectoryName(new Uri(typeof(SqlStandIn).Assembly.CodeBase).LocalPath);
                while (!File.Exists(Path.Combine(folder, "DILM.sln")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public string ConnectionString(string database = "SSISDB")
        {
            return $"Data Source={Server};Initial Catalog={database};Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
        }

        /// <summary>Runs a query on the stand-in and returns its first result set.</summary>
        public DataTable Query(string sql, string database = "SSISDB")
        {
            using (var connection = new SqlConnection(ConnectionString(database)))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                var table = new DataTable();
                using (SqlDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
