using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SabisStub;
using Xunit;

// The program keeps its settings in static GlbSettings: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pragma32ToSABIS.Tests
{
    // A Pragma database made from stubs/PragmaDb/schema.sql plus the given rows, and the SABIS stand-in on a free port.
    public sealed class Pragma : IDisposable
    {
        public const string ClientId = "pragma", Secret = "pragma-secret";
        public static readonly string SampleRows = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "pragma-" + Guid.NewGuid() + ".db");
        public readonly string Url;
        public readonly SabisServer Sabis;

        public Pragma(string rows)
        {
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")) + rows);
            // Port 0 lets the system pick a free port. The probe is stopped at once so that
            // SabisServer can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Sabis = new SabisServer(Url, ClientId, Secret);
            // GlbSettings is static, so values left behind by an earlier test are overwritten here
            // before this test runs.
            GlbSettings.Term = false;
            GlbSettings.DBConnectionString = ConnectionString;
            // With an empty reader as standard input, any console read by the program ends at once
            // instead of waiting for a keypress.
            Console.SetIn(new StringReader(""));
        }

        public string ConnectionString => "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath;

        // Starts the program as Pragma does, with an appsettings.json beside it that points at this database and stand-in.
        public int Run(string[] args, string secret = Secret, bool logToTmpFile = false)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(new
            {
                App = new
                {
                    PragmaDB = new { ConnectionString },
                    SABIS = new { Url, ClientId, Secret = secret },
                    Other = new { LogToTmpFile = logToTmpFile, WithoutSendingToSABIS = false }
                }
            }));
            return Start(args);
        }

        /// <summary>
        /// The string array is wrapped in an object array so it reaches the entry point as its
        /// single parameter. The cast assumes that entry point returns an int exit code.
        /// </summary>
        public static int Start(string[] args) => (int)typeof(Sync).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;

        /// <summary>
        /// The schema and the rows are passed in here as one batch of statements.
        /// </summary>
        public void Execute(string sql) => Scalar(sql);

        public object? Scalar(string sql)
        {
            // Each call opens its own connection, so tests can read or change rows between program
            // runs.
            using var connection = new SqliteConnection("Data Source=" + dbPath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            Sabis.Dispose();
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(dbPath);
        }
    }
}
