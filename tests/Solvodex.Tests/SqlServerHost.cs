/*
 * Starts SqlServer.dll under dotnet with a fresh temporary database file and the repository's
 * schema.sql, reads the port from its first output line into a connection string, and offers
 * Execute and Query helpers that open a new Dapper connection for each call. xUnit creates one
 * instance for the "database" collection through DatabaseCollection and disposes it afterwards,
 * which kills the server.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dapper;
using Xunit;

namespace Solvodex.Tests
{
    /// <summary>
    /// The SQL Server stand-in with the schema, on a free port, shared by the tests of the
    /// "database" collection; Program.Logger, which Database logs through, is set by Main.
    /// </summary>
    public class SqlServerHost : IDisposable
    {
        private readonly Process server;

        public SqlServerHost()
        {
            string file = Path.Combine(Path.GetTempPath(), "solvodex-test-" + Guid.NewGuid().ToString("N") + ".db");
            string dll = Directory.GetFiles(Path.Combine(TestHost.RepoRoot, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories).First();
            // Port 0 lets the server choose its own port; a first line ending in ":54321" gives
            // 54321 as the text after the last colon.
            server = TestHost.Start("dotnet", new[] { dll, "0", file, Path.Combine(TestHost.RepoRoot, "src", "Data", "schema.sql") });
            string line = server.StandardOutput.ReadLine();
            Assert.StartsWith("Listening on 127.0.0.1:", line);
            ConnectionString = "Server=127.0.0.1," + line.Split(':').Last() + ";Database=solvodex;User ID=sa;Password=sa;Encrypt=false;Enlist=false";
            Database.ConnectionString = ConnectionString;
            // Main is called in-process so that Program.Logger, which Database logs through, is
            // set before any test touches the database.
            Program.Main(new[] { "set", "the", "logger", "up" });
        }

        public string ConnectionString { get; private set; }

        public void Execute(string sql, object values = null)
        {
            using (var connection = new SqlConnection(ConnectionString))
                connection.Execute(sql, values);
        }

        public T[] Query<T>(string sql, object values = null)
        {
            using (var connection = new SqlConnection(ConnectionString))
                return connection.Query<T>(sql, values).ToArray();
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<SqlServerHost>
    {
    }
}
