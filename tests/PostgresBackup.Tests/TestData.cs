using Npgsql;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

// Every test points SettingsService at its own data folder through one process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PostgresBackup.Tests;

/// <summary>A fresh data folder for one test, and the test server that .ci/run starts.</summary>
public sealed class TestData : IDisposable
{
    /// <summary>The test server; POSTGRESBACKUP_TEST_DB overrides the local default.</summary>
    public static readonly string ServerConnectionString =
        Environment.GetEnvironmentVariable("POSTGRESBACKUP_TEST_DB") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";

    public TestData()
    {
        Folder = Path.Combine(Path.GetTempPath(), "pgb-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable(SettingsService.DataDirectoryVariable, Folder);
        Settings = new SettingsService();
        Log = new Logger(Settings.LogsDirectory, "postgback");
    }

    public string Folder { get; }
    public SettingsService Settings { get; }
    public Logger Log { get; }

    public static DatabaseConnection Server(string id = "server") =>
        new() { Id = id, Name = "Test server", ConnectionString = ServerConnectionString };

    /// <summary>Drops and creates a database holding one table of <paramref name="rows"/> rows.</summary>
    public static string CreateDatabase(string name, int rows = 100)
    {
        Sql($"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
        Sql($"CREATE DATABASE {name}");
        Sql($"CREATE TABLE items(id int PRIMARY KEY, name text); INSERT INTO items SELECT g, 'item ' || g FROM generate_series(1, {rows}) g", name);
        return name;
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static object? Sql(string sql, string database = "postgres")
    {
        var builder = new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = database, Pooling = false };
        using var conn = new NpgsqlConnection(builder.ConnectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        var result = cmd.ExecuteScalar();
        // A dropped database ends the pooled connections the code under test still holds.
        if (sql.StartsWith("DROP DATABASE", StringComparison.Ordinal)) NpgsqlConnection.ClearAllPools();
        return result;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch { }
    }
}
