/*
 * Integration tests that start a Python SQL server process for each test class through an xUnit
 * class fixture, then drive FileContext, SqlScriptImporter and SqlScriptRunner against it. Each
 * test instance writes its scripts into its own temporary folder. The assertions fix the file
 * order, the per-file success flags and that later batches still run after one fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace SqlScriptRunner.Tests
{
    /// <summary>
    /// Starts stubs/sqlserver.py, the stand-in for SQL Server, on a free port with its tables in memory.
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly string ConnectionString;
        private readonly Process server;

        public StandIn() : this(FreePort()) { }

        /// <summary>
        /// CallerFilePath fills source with this file's compile-time path, so the script is found
        /// from the source tree whatever the working directory is.
        /// </summary>
        private StandIn(int port, [CallerFilePath] string source = "")
        {
            var script = Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "sqlserver.py");
            server = Process.Start("python3", new[] { script, port.ToString() });
            ConnectionString = $"Data Source=127.0.0.1,{port};User ID=sa;Password=sa";
            // Polls the port every 100 ms; once tries reaches 100 the filter no longer matches and
            // the SocketException escapes the constructor.
            for (var tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the Python server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting for exit ensures the process is gone before the next fixture starts.
            server.Kill();
            server.WaitForExit();
        }
    }

    public class ImportTests : IClassFixture<StandIn>
    {
        private readonly string connectionString;
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ImportTests(StandIn standIn)
        {
            connectionString = standIn.ConnectionString;
        }

        private string Write(string name, params string[] lines)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ImportsEverySqlFileUnderTheFolderBatchByBatch()
        {
            // The separator lines vary in case and padding, yet the file must still import
            // successfully.
            var good = Write("good.sql", "CREATE TABLE t (x INT)", "go", "GO", "INSERT INTO t VALUES (1)", "  GO  ", "INSERT INTO t VALUES (2)");
            // The first batch fails, but the second must still run, because check.sql reads from
            // later.
            var bad = Write(Path.Combine("a", "bad.sql"), "INSERT INTO missing VALUES (1)", "GO", "CREATE TABLE later (x INT)");
            Write("notes.txt", "not a script");

            // Only the .sql filter here drops notes.txt; the expected order puts the root file
            // before the subfolder's file.
            var files = ((IEnumerable<string>)new FileContext(folder)).Where(c => c.EndsWith(".sql")).ToList();
            Assert.Equal(new[] { good, bad }, files);
            using (var importer = new SqlScriptImporter(new SqlScriptRunner(connectionString)))
            {
                Assert.Equal(new[] { true, false }, files.Select(importer.Import));
                Assert.True(importer.Import(Write("check.sql", "INSERT INTO later SELECT x FROM t")));
            }
        }

        [Fact]
        public void MissingPathsThrowAndRunGoesOnAfterAFailure()
        {
            var walk = new FileContext(Path.Combine(folder, "missing"));
            // Constructing the walk did not throw; the error appears only when it is enumerated.
            Assert.Throws<DirectoryNotFoundException>(() => walk.ToList());
            // A null runner is enough because the missing file is detected first.
            Assert.Throws<FileNotFoundException>(() => new SqlScriptImporter(null).Import(Path.Combine(folder, "missing.sql")));

            using (var runner = new SqlScriptRunner(connectionString))
            {
                // The failing middle batch makes Run return false, but s is still created, as the
                // next inserts prove.
                Assert.False(runner.Run(new[] { "CREATE TABLE r (x INT)", "bad sql", "CREATE TABLE s (x INT)" }));
                Assert.True(runner.Run(new[] { "INSERT INTO r VALUES (1)", "INSERT INTO s VALUES (1)" }));
            }
        }
    }
}
