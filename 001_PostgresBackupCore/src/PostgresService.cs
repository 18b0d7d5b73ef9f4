using System.Diagnostics;
using Npgsql;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Core;

/// <summary>
/// Talks to PostgreSQL: over Npgsql for tests, lists and counts, and through the client tools
/// (pg_dump, pg_dumpall, pg_restore, psql) for backups and restores. Passwords reach the tools
/// through the environment, never the command line.
/// </summary>
public class PostgresService
{
    private readonly Logger _log;

    public PostgresService(Logger log) => _log = log;

    // ---- connection-string helpers ---------------------------------------

    /// <summary>The database a connection string names, or null when it names none.</summary>
    public static string? ParseDatabaseName(string connectionString) => Builder(connectionString).Database;

    /// <summary>The same connection string pointed at another database.</summary>
    public static string ReplaceDatabase(string connectionString, string database)
    {
        var builder = Builder(connectionString);
        builder.Database = database;
        return builder.ConnectionString;
    }

    /// <summary>"host:port", with no credentials.</summary>
    public static string DescribeServer(string connectionString)
    {
        var builder = Builder(connectionString);
        return $"{builder.Host}:{builder.Port}";
    }

    /// <summary>E.g. "database 'sales' on db.example.com:5432", with no credentials.</summary>
    public static string DescribeLocation(string connectionString) =>
        $"database '{ParseDatabaseName(connectionString) ?? "postgres"}' on {DescribeServer(connectionString)}";

    /// <summary>Custom-format archives start with "PGDMP"; the extension says nothing about a browsed file.</summary>
    public static bool IsCustomFormatBackup(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            var magic = new byte[5];
            return stream.Read(magic, 0, 5) == 5 && System.Text.Encoding.ASCII.GetString(magic) == "PGDMP";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Reads a stored connection string; a pasted postgresql:// URI is turned into the key/value form.</summary>
    private static NpgsqlConnectionStringBuilder Builder(string connectionString)
    {
        var text = connectionString?.Trim() ?? string.Empty;
        if (!text.Contains("://", StringComparison.Ordinal))
            return new NpgsqlConnectionStringBuilder(text);
        var parts = ConnectionStrings.Parse(text);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = parts.Host,
            Database = parts.Database.Length == 0 ? null : parts.Database,
            Username = parts.Username.Length == 0 ? null : parts.Username,
            Password = parts.Password.Length == 0 ? null : parts.Password,
        };
        if (parts.Port != 0) builder.Port = parts.Port;
        if (parts.Options.TryGetValue("sslmode", out var ssl) && Enum.TryParse<SslMode>(ssl.Replace("-", ""), true, out var mode))
            builder.SslMode = mode;
        return builder;
    }

    // ---- Npgsql ------------------------------------------------------------

    public async Task<OperationResult> TestConnectionAsync(DatabaseConnection connection, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            await using var conn = await OpenAsync(connection, ct).ConfigureAwait(false);
            return OperationResult.Ok($"Connected to PostgreSQL {VersionOf(conn)}.", watch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException or InvalidOperationException or TimeoutException or System.Net.Sockets.SocketException)
        {
            return OperationResult.Fail(ex.Message, ex, watch.ElapsedMilliseconds);
        }
    }

    /// <summary>The connectable databases that are not templates, by name.</summary>
    public async Task<List<string>> ListDatabasesAsync(DatabaseConnection connection, CancellationToken ct)
    {
        await using var conn = await OpenAsync(connection, ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate ORDER BY datname", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var names = new List<string>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>The server's version, e.g. "16.4", or null when it can't be asked.</summary>
    public async Task<string?> GetServerVersionAsync(DatabaseConnection connection, CancellationToken ct)
    {
        try
        {
            await using var conn = await OpenAsync(connection, ct).ConfigureAwait(false);
            return VersionOf(conn);
        }
        catch (NpgsqlException)
        {
            return null;
        }
    }

    private static string VersionOf(NpgsqlConnection conn) => conn.ServerVersion.Split(' ')[0];

    private static async Task<NpgsqlConnection> OpenAsync(DatabaseConnection connection, CancellationToken ct)
    {
        var conn = new NpgsqlConnection(Builder(connection.ConnectionString).ConnectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // ---- client tools --------------------------------------------------------

    /// <summary>
    /// pg_dump in custom format. The file is written under a temporary name in the same folder
    /// and renamed only when complete; on failure or cancel the partial file is deleted.
    /// </summary>
    public async Task<OperationResult> BackupAsync(DatabaseConnection connection, string filePath, IProgress<string>? progress, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var database = connection.DefaultDatabase;
        var partial = filePath + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            progress?.Report($"Backing up {database}…");
            var (exitCode, errors) = await PsqlTools.RunAsync("pg_dump",
                ["--format=custom", "--file=" + partial, .. ToolArguments(connection.ConnectionString)],
                ToolEnvironment(connection.ConnectionString), progress, ct).ConfigureAwait(false);
            if (exitCode != 0)
            {
                TryDelete(partial);
                return OperationResult.Fail($"pg_dump failed: {FirstLines(errors)}", null, watch.ElapsedMilliseconds);
            }
            File.Move(partial, filePath, overwrite: false);
            var size = new FileInfo(filePath).Length;
            _log.Info("Backup", $"Backed up {database} to {filePath} ({TrialSummary.FormatSize(size)}).");
            return OperationResult.Ok($"Backed up {database} ({TrialSummary.FormatSize(size)}) in {watch.Elapsed.TotalSeconds:0} s.", watch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            TryDelete(partial);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationException or ArgumentException)
        {
            TryDelete(partial);
            return OperationResult.Fail(ex.Message, ex, watch.ElapsedMilliseconds);
        }
    }

    /// <summary>The cluster-wide objects (roles and their settings) with pg_dumpall --globals-only.</summary>
    public async Task<OperationResult> BackupGlobalsAsync(DatabaseConnection connection, string filePath, CancellationToken ct)
    {
        try
        {
            // Managed hosts refuse to read role passwords, so they are left out.
            var (exitCode, errors) = await PsqlTools.RunAsync("pg_dumpall",
                ["--globals-only", "--no-role-passwords", "--file=" + filePath, .. ToolArguments(connection.ConnectionString, "--database=")],
                ToolEnvironment(connection.ConnectionString), null, ct).ConfigureAwait(false);
            if (exitCode == 0) return OperationResult.Ok("Saved the server's roles.", 0);
            TryDelete(filePath);
            return OperationResult.Fail("The server's roles weren't saved: " + FirstLines(errors));
        }
        catch (OperationException ex)
        {
            return OperationResult.Fail("The server's roles weren't saved: " + ex.Message, ex);
        }
    }

    /// <summary>--host, --port, --username and the database for a tool (pg_dumpall names it with --database=).</summary>
    private static List<string> ToolArguments(string connectionString, string databaseOption = "--dbname=")
    {
        var builder = Builder(connectionString);
        var arguments = new List<string>();
        if (!string.IsNullOrEmpty(builder.Host)) arguments.Add("--host=" + builder.Host);
        arguments.Add("--port=" + builder.Port);
        if (!string.IsNullOrEmpty(builder.Username)) arguments.Add("--username=" + builder.Username);
        arguments.Add(databaseOption + (string.IsNullOrEmpty(builder.Database) ? "postgres" : builder.Database));
        arguments.Add("--no-password");
        return arguments;
    }

    /// <summary>The password and the SSL mode go to the tool through libpq's environment variables.</summary>
    private static Dictionary<string, string> ToolEnvironment(string connectionString)
    {
        var builder = Builder(connectionString);
        var environment = new Dictionary<string, string> { ["PGCONNECT_TIMEOUT"] = builder.Timeout.ToString() };
        if (!string.IsNullOrEmpty(builder.Password)) environment["PGPASSWORD"] = builder.Password;
        environment["PGSSLMODE"] = builder.SslMode switch
        {
            SslMode.Disable => "disable",
            SslMode.Allow => "allow",
            SslMode.Require => "require",
            SslMode.VerifyCA => "verify-ca",
            SslMode.VerifyFull => "verify-full",
            _ => "prefer",
        };
        return environment;
    }

    private static string FirstLines(string errors) =>
        errors.Length == 0 ? "no reason was given." : string.Join(" ", errors.Split('\n').Take(3).Select(l => l.Trim()));

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
