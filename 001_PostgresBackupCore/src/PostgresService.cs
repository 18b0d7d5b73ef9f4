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
    /// <summary>
    /// Receives the Info, Warn and Error entries, under the categories "Restore", "Clone" and
    /// "Backup".
    /// </summary>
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

    /// <summary>The key/value form a connection is stored in; a pasted postgresql:// URI is converted.</summary>
    public static string Normalize(string connectionString) => Builder(connectionString).ConnectionString;

    /// <summary>"host:port", with no credentials.</summary>
    public static string DescribeServer(string connectionString)
    {
        // When the string names no port, the builder reports Npgsql's default, so this gives e.g.
        // "db.example.com:5432".
        var builder = Builder(connectionString);
        return $"{builder.Host}:{builder.Port}";
    }

    /// <summary>E.g. "database 'sales' on db.example.com:5432", with no credentials.</summary>
    public static string DescribeLocation(string connectionString) =>
        $"database '{ParseDatabaseName(connectionString) ?? "postgres"}' on {DescribeServer(connectionString)}";

    /// <summary>Custom-format archives start with "PGDMP"; the extension says nothing about a browsed file.</summary>
    public static bool IsCustomFormatBackup(string filePath)
    {
        // An unreadable or locked file counts as not custom format, so RestoreBackupAsync would
        // hand it to psql as plain SQL.
        try
        {
            using var stream = File.OpenRead(filePath);
            var magic = new byte[5];
            // A file shorter than five bytes returns fewer than 5 from Read and is not custom
            // format.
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
        // A null string is read as empty, and text without "://" is handed to Npgsql as key/value
        // pairs unchanged.
        var text = connectionString?.Trim() ?? string.Empty;
        if (!text.Contains("://", StringComparison.Ordinal))
            return new NpgsqlConnectionStringBuilder(text);
        // Parts that are empty strings are set to null, so the builder leaves them unset; a URI
        // with no path then makes ParseDatabaseName return null and DescribeLocation fall back to
        // "postgres".
        var parts = ConnectionStrings.Parse(text);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = parts.Host,
            Database = parts.Database.Length == 0 ? null : parts.Database,
            Username = parts.Username.Length == 0 ? null : parts.Username,
            Password = parts.Password.Length == 0 ? null : parts.Password,
        };
        // A port of 0 means the URI gave none, and the builder keeps its default.
        if (parts.Port != 0) builder.Port = parts.Port;
        // Hyphens are removed before the case-insensitive enum parse: "verify-full" becomes
        // "verifyfull" and matches SslMode.VerifyFull. An unknown value leaves the builder's SSL
        // mode unchanged.
        if (parts.Options.TryGetValue("sslmode", out var ssl) && Enum.TryParse<SslMode>(ssl.Replace("-", ""), true, out var mode))
            builder.SslMode = mode;
        return builder;
    }

    // ---- Npgsql ------------------------------------------------------------

    public async Task<OperationResult> TestConnectionAsync(DatabaseConnection connection, CancellationToken ct)
    {
        // Started before the connection attempt, so a failed test also reports how long it took.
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
        // Nothing is caught here, so a refused connection or failed query throws to the caller.
        await using var conn = await OpenAsync(connection, ct).ConfigureAwait(false);
        // The query returns a single column, so ListAsync fills each Value with an empty string
        // and only Name is used.
        var rows = await ListAsync(conn, "SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate ORDER BY datname", ct).ConfigureAwait(false);
        return rows.Select(r => r.Name).ToList();
    }

    /// <summary>The server's version, e.g. "16.4", or null when it can't be asked.</summary>
    public async Task<string?> GetServerVersionAsync(DatabaseConnection connection, CancellationToken ct)
    {
        try
        {
            // Any exception that is not an NpgsqlException, such as cancellation, still
            // propagates.
            await using var conn = await OpenAsync(connection, ct).ConfigureAwait(false);
            return VersionOf(conn);
        }
        catch (NpgsqlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only the first word of the server's version text, e.g. "16.4 (Debian 16.4-1)" gives
    /// "16.4".
    /// </summary>
    private static string VersionOf(NpgsqlConnection conn) => conn.ServerVersion.Split(' ')[0];

    private static async Task<NpgsqlConnection> OpenAsync(DatabaseConnection connection, CancellationToken ct)
    {
        // Rebuilt through Builder so a connection stored as a URI can be opened.
        var conn = new NpgsqlConnection(Builder(connection.ConnectionString).ConnectionString);
        try
        {
            // The caller owns the returned open connection and disposes it with await using.
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            // A connection that failed to open is disposed here before the exception is rethrown,
            // because no caller ever receives it.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// null when the database does not exist, otherwise its number of tables. Throws when the
    /// server refuses the connection for any other reason.
    /// </summary>
    public async Task<int?> TryCountTablesAsync(DatabaseConnection target, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(target, ct).ConfigureAwait(false);
            // Counts ordinary tables outside pg_catalog and information_schema; an existing but
            // empty database gives 0, not null.
            await using var cmd = new NpgsqlCommand("SELECT count(*) FROM pg_tables WHERE schemaname NOT IN ('pg_catalog', 'information_schema')", conn);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.InvalidCatalogName)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes the target database ready for a restore or clone: creates it when it is missing and
    /// that is allowed, and drops everything in it first when asked. Returns why it can't be used, or null.
    /// </summary>
    private async Task<string?> PrepareTargetAsync(DatabaseConnection target, CloneOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        var database = target.DefaultDatabase;
        // Null means missing. A count of 0 means the database exists, so an empty database still
        // takes the wipe branch when wiping is asked for.
        if (await TryCountTablesAsync(target, ct).ConfigureAwait(false) is null)
        {
            if (!options.CreateTargetDatabaseIfMissing)
                return $"The database '{database}' does not exist.";
            progress?.Report($"Creating database {database}…");
            // CREATE DATABASE cannot run inside the database it creates, so it goes through a
            // connection to "postgres" on the same server.
            await using var admin = await OpenAsync(target.ForDatabase("postgres"), ct).ConfigureAwait(false);
            // A database name cannot be passed as a command parameter, so it is spliced in as a
            // quoted identifier.
            await using var create = new NpgsqlCommand("CREATE DATABASE " + QuoteIdentifier(database), admin);
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            _log.Info("Restore", $"Created database {database} on {DescribeServer(target.ConnectionString)}.");
        }
        else if (options.WipeTargetBeforeRestore)
        {
            progress?.Report($"Deleting everything in {database}…");
            await using var conn = await OpenAsync(target, ct).ConfigureAwait(false);
            // Lists every user schema, public included, using the same filter as the copy.
            var schemas = await ListAsync(conn, "SELECT nspname FROM pg_namespace WHERE nspname " + string.Format(UserSchemas, "nspname"), ct).ConfigureAwait(false);
            // For schemas public and sales this runs DROP SCHEMA "public" CASCADE; DROP SCHEMA
            // "sales" CASCADE; CREATE SCHEMA public; so the restore finds an empty public schema.
            var sql = string.Concat(schemas.Select(n => $"DROP SCHEMA {QuoteIdentifier(n.Name)} CASCADE; ")) + "CREATE SCHEMA public;";
            await using var wipe = new NpgsqlCommand(sql, conn);
            await wipe.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            _log.Info("Restore", $"Deleted everything in {database} before restoring.");
        }
        // Null tells the caller the target is ready.
        return null;
    }

    /// <summary>The condition a schema-name column {0} meets when the schema is the user's, not the system's.</summary>
    private const string UserSchemas = "NOT LIKE 'pg\\_%' AND {0} <> 'information_schema'";

    /// <summary>
    /// Doubles embedded double quotes: my"db becomes "my""db".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Restores a backup into the target database: pg_restore for custom-format files (replacing
    /// tables of the same name), psql with ON_ERROR_STOP for plain SQL. Cancelling kills the tool and
    /// gives a failed result.
    /// </summary>
    public async Task<OperationResult> RestoreBackupAsync(DatabaseConnection target, string backupFile, CloneOptions options,
        CancellationToken ct = default, IProgress<string>? progress = null)
    {
        var watch = Stopwatch.StartNew();
        var database = target.DefaultDatabase;
        try
        {
            // Checked before the target is touched, so a missing file neither creates nor wipes a
            // database.
            if (!File.Exists(backupFile))
                return OperationResult.Fail($"The backup file {backupFile} is not there.");
            // A non-null string from PrepareTargetAsync is the reason the target cannot be used.
            if (await PrepareTargetAsync(target, options, progress, ct).ConfigureAwait(false) is { } problem)
                return OperationResult.Fail(problem);

            // The tool is chosen from the file's first bytes, not its extension: custom format
            // goes to pg_restore, anything else to psql.
            var custom = IsCustomFormatBackup(backupFile);
            // Zero or a negative value means automatic: with 12 processors PsqlTools gives 12 / 2
            // = 6 jobs, clamped to between 1 and 8.
            var jobs = options.RestoreJobs > 0 ? options.RestoreJobs : PsqlTools.DefaultRestoreJobs;
            // --clean --if-exists drops existing objects before recreating them, and is left out
            // when the target was already wiped. ON_ERROR_STOP makes psql stop at the first
            // failing statement and exit non-zero.
            List<string> arguments = custom
                ? ["--jobs=" + jobs, "--no-owner", .. options.WipeTargetBeforeRestore ? Array.Empty<string>() : ["--clean", "--if-exists"], "--verbose"]
                : ["--set=ON_ERROR_STOP=1", "--quiet", "--file=" + backupFile];
            // Connection options come after the format options, and ToolArguments ends them with
            // --no-password.
            arguments.AddRange(ToolArguments(target.ConnectionString));
            // The user's extra arguments come last among the options, after the ones built here.
            arguments.AddRange(SplitArguments(options.ExtraRestoreArguments));
            // pg_restore takes the archive as a positional argument after all options; psql
            // already names the file with --file.
            if (custom) arguments.Add(backupFile);

            progress?.Report($"Restoring {Path.GetFileName(backupFile)} into {database}…");
            // The password reaches the tool only through the environment from ToolEnvironment.
            var (exitCode, errors) = await PsqlTools.RunAsync(custom ? "pg_restore" : "psql", arguments,
                ToolEnvironment(target.ConnectionString), progress, ct).ConfigureAwait(false);
            if (exitCode != 0)
            {
                // With --verbose, pg_restore writes many progress lines that start with
                // "pg_restore: ". These are dropped unless they mention an error, so "pg_restore:
                // creating TABLE …" is left out and "pg_restore: error: …" is kept; FirstLines
                // then keeps three lines.
                var reason = FirstLines(string.Join("\n", errors.Split('\n').Where(l => !l.StartsWith("pg_restore: ", StringComparison.Ordinal) || l.Contains("error", StringComparison.OrdinalIgnoreCase))));
                _log.Error("Restore", $"Restoring {backupFile} into {database} failed: {reason}");
                return OperationResult.Fail($"Restoring into {database} failed: {reason}", null, watch.ElapsedMilliseconds);
            }
            _log.Info("Restore", $"Restored {backupFile} into {DescribeLocation(target.ConnectionString)}.");
            return OperationResult.Ok($"Restored {Path.GetFileName(backupFile)} into {database} in {watch.Elapsed.TotalSeconds:0} s.", watch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            _log.Warn("Restore", $"Restoring {backupFile} into {database} was canceled.");
            return OperationResult.Fail($"The restore was canceled; {database} may be only partly restored.", null, watch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is NpgsqlException or IOException or OperationException or InvalidOperationException)
        {
            return OperationResult.Fail(ex.Message, ex, watch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Copies one database into another. With the PostgreSQL tools (when preferred and installed)
    /// through a pg_dump file in the temp folder and pg_restore; otherwise schema and rows are
    /// copied over Npgsql in batches.
    /// </summary>
    public async Task<OperationResult> CloneDatabaseAsync(DatabaseConnection source, DatabaseConnection target, CloneOptions options,
        CancellationToken ct = default, IProgress<string>? progress = null)
    {
        var watch = Stopwatch.StartNew();
        // The tools branch needs pg_restore and psql, which IsAvailable checks, and pg_dump as
        // well; otherwise the copy goes over Npgsql.
        if (options.PreferPsqlTools && PsqlTools.IsAvailable && PsqlTools.Find("pg_dump") is not null)
        {
            var folder = string.IsNullOrWhiteSpace(options.TempFolder) ? Path.GetTempPath() : options.TempFolder;
            // A new GUID in the name keeps two clones into the same folder from writing the same
            // file.
            var dump = Path.Combine(folder, $"postgresbackup-clone-{Guid.NewGuid():N}.dump");
            try
            {
                progress?.Report($"Dumping {source.DefaultDatabase}…");
                var (exitCode, errors) = await PsqlTools.RunAsync("pg_dump",
                    ["--format=custom", "--file=" + dump, .. ToolArguments(source.ConnectionString), .. SplitArguments(options.ExtraDumpArguments)],
                    ToolEnvironment(source.ConnectionString), progress, ct).ConfigureAwait(false);
                if (exitCode != 0)
                    return OperationResult.Fail($"pg_dump failed: {FirstLines(errors)}", null, watch.ElapsedMilliseconds);
                // RestoreBackupAsync prepares the target itself and detects the custom format from
                // the file's header. Its failures, cancellation included, are already results and
                // are returned unchanged.
                var restored = await RestoreBackupAsync(target, dump, options, ct, progress).ConfigureAwait(false);
                if (!restored.Succeeded) return restored;
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Fail("The clone was canceled. The target database may be left only partly copied; run the clone again to complete it.", null, watch.ElapsedMilliseconds);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationException)
            {
                return OperationResult.Fail(ex.Message, ex, watch.ElapsedMilliseconds);
            }
            finally
            {
                // Runs on every exit from the try, success and early returns included, so the
                // temporary dump never stays behind when it can be deleted.
                TryDelete(dump);
            }
        }
        else
        {
            try
            {
                if (await PrepareTargetAsync(target, options, progress, ct).ConfigureAwait(false) is { } problem)
                    return OperationResult.Fail(problem);
                // Clamped to at least 1 so the batch check in CopyManagedAsync never takes a
                // remainder by zero.
                await CopyManagedAsync(source, target, Math.Max(1, options.CopyBatchSize), progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Fail("The clone was canceled. The target database may be left only partly copied; run the clone again to complete it.", null, watch.ElapsedMilliseconds);
            }
            catch (NpgsqlException ex)
            {
                return OperationResult.Fail("The clone failed: " + ex.Message, ex, watch.ElapsedMilliseconds);
            }
        }
        // Reached only after one of the two branches completed without returning a failure.
        var message = $"Cloned {source.DefaultDatabase} into {DescribeLocation(target.ConnectionString)} in {watch.Elapsed.TotalSeconds:0} s.";
        _log.Info("Clone", message);
        return OperationResult.Ok(message, watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// The copy that needs no PostgreSQL tools: schemas, sequences and tables with their columns,
    /// then the rows table by table in batches of <paramref name="batchSize"/>, then the keys,
    /// constraints and indexes. Tables of the same name in the target are replaced.
    /// </summary>
    private static async Task CopyManagedAsync(DatabaseConnection source, DatabaseConnection target, int batchSize, IProgress<string>? progress, CancellationToken ct)
    {
        // Both connections stay open together: rows are read from the source while they are
        // written to the target.
        await using var from = await OpenAsync(source, ct).ConfigureAwait(false);
        await using var to = await OpenAsync(target, ct).ConfigureAwait(false);

        var schemas = await ListAsync(from, "SELECT nspname FROM pg_namespace WHERE nspname " + string.Format(UserSchemas, "nspname"), ct).ConfigureAwait(false);
        // format('%I.%I') gives a quoted, schema-qualified name. last_value is NULL for a sequence
        // never used, which ListAsync turns into an empty string so that sequence is skipped when
        // values are set.
        var sequences = await ListAsync(from, "SELECT format('%I.%I', schemaname, sequencename), last_value::text FROM pg_sequences WHERE schemaname " + string.Format(UserSchemas, "schemaname"), ct).ConfigureAwait(false);
        // One row per ordinary table (relkind 'r'), with its live columns joined in column order,
        // e.g. "id integer DEFAULT nextval('s.id_seq'::regclass) NOT NULL, name text".
        var tables = await ListAsync(from,
            "SELECT format('%I.%I', n.nspname, c.relname), string_agg(format('%I %s%s%s', a.attname, format_type(a.atttypid, a.atttypmod), " +
            "CASE WHEN d.adbin IS NULL THEN '' ELSE ' DEFAULT ' || pg_get_expr(d.adbin, d.adrelid) END, CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END), ', ' ORDER BY a.attnum) " +
            "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped " +
            "LEFT JOIN pg_attrdef d ON d.adrelid = c.oid AND d.adnum = a.attnum WHERE c.relkind = 'r' AND n.nspname " + string.Format(UserSchemas, "n.nspname") +
            " GROUP BY n.nspname, c.relname ORDER BY 1", ct).ConfigureAwait(false);
        // Foreign keys come last, once every table they point at has its keys.
        var constraints = await ListAsync(from,
            "SELECT format('ALTER TABLE %I.%I ADD CONSTRAINT %I %s', n.nspname, c.relname, k.conname, pg_get_constraintdef(k.oid)), '' " +
            "FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
            "WHERE k.contype IN ('p', 'u', 'c', 'f') AND n.nspname " + string.Format(UserSchemas, "n.nspname") + " ORDER BY k.contype = 'f', 1", ct).ConfigureAwait(false);
        // Indexes that share a name and schema with a constraint are left out, because adding that
        // primary key or unique constraint creates the index itself.
        var indexes = await ListAsync(from,
            "SELECT i.indexdef, '' FROM pg_indexes i WHERE i.schemaname " + string.Format(UserSchemas, "i.schemaname") +
            " AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conname = i.indexname AND k.connamespace = i.schemaname::regnamespace)", ct).ConfigureAwait(false);

        // Order matters. Schemas first; tables dropped with CASCADE, which also removes objects
        // that depend on them; sequences before tables because column defaults may call nextval;
        // tables last, without keys, so rows can load in any order.
        var ddl = string.Concat(schemas.Select(s => $"CREATE SCHEMA IF NOT EXISTS {QuoteIdentifier(s.Name)}; "))
                  + string.Concat(tables.Select(t => $"DROP TABLE IF EXISTS {t.Name} CASCADE; "))
                  + string.Concat(sequences.Select(s => $"CREATE SEQUENCE IF NOT EXISTS {s.Name}; "))
                  + string.Concat(tables.Select(t => $"CREATE TABLE {t.Name} ({t.Value}); "));
        // The whole schema script runs as one multi-statement command.
        await using (var create = new NpgsqlCommand(ddl, to))
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Tables are copied in the name order the catalog query returned.
        foreach (var table in tables)
        {
            progress?.Report($"Copying {table.Name}…");
            // Text COPY from the source is read line by line and written unchanged to a text COPY
            // into the target.
            using var reader = await from.BeginTextExportAsync($"COPY {table.Name} TO STDOUT", ct).ConfigureAwait(false);
            // Not in a using block, because the writer is replaced after each batch and closed in
            // the finally.
            var writer = await to.BeginTextImportAsync($"COPY {table.Name} FROM STDIN", ct).ConfigureAwait(false);
            try
            {
                long rows = 0;
                // Text COPY escapes line breaks inside values, so every line is one row.
                while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                {
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
                    // Disposing the import writer ends that COPY. With a batch size of 1000, rows
                    // 1 to 1000 form one COPY, then a new one starts at row 1001. A cancel leaves
                    // the batches already ended in the target.
                    if (++rows % batchSize != 0) continue;
                    await writer.DisposeAsync().ConfigureAwait(false);
                    progress?.Report($"Copying {table.Name}: {rows:N0} rows…");
                    writer = await to.BeginTextImportAsync($"COPY {table.Name} FROM STDIN", ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // Ends the last batch, which holds no rows when the row count is an exact multiple
                // of the batch size.
                await writer.DisposeAsync().ConfigureAwait(false);
            }
        }

        progress?.Report("Adding keys, constraints and indexes…");
        // Check, primary and unique constraints come before foreign keys, as the constraint query
        // orders them, and indexes follow, all in one command.
        var finish = string.Concat(constraints.Concat(indexes).Select(c => c.Name + "; "));
        // Empty when the source has no constraints and no indexes outside the system schemas, and
        // then no command is sent.
        if (finish.Length > 0)
        {
            await using var keys = new NpgsqlCommand(finish, to);
            await keys.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Sequences with an empty value were never used in the source and keep their starting
        // value in the target.
        foreach (var sequence in sequences.Where(s => s.Value.Length > 0))
        {
            // The quoted, qualified name is cast to regclass on the server, so it is passed as a
            // parameter rather than spliced in.
            await using var setval = new NpgsqlCommand("SELECT setval(@name::regclass, @value)", to);
            setval.Parameters.AddWithValue("name", sequence.Name);
            setval.Parameters.AddWithValue("value", long.Parse(sequence.Value));
            await setval.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>The first two columns of a catalog query's rows.</summary>
    private static async Task<List<(string Name, string Value)>> ListAsync(NpgsqlConnection conn, string sql, CancellationToken ct)
    {
        // Column 0 is read with GetString, so every catalog query must return non-null text there;
        // Value is empty when the query has one column or the value is NULL.
        var rows = new List<(string, string)>();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            rows.Add((reader.GetString(0), reader.FieldCount > 1 && !reader.IsDBNull(1) ? reader.GetString(1) : string.Empty));
        return rows;
    }

    /// <summary>Extra tool arguments as typed: split on spaces, with double quotes keeping a value together.</summary>
    private static IEnumerable<string> SplitArguments(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text ?? string.Empty, "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

    // ---- client tools --------------------------------------------------------

    /// <summary>
    /// pg_dump in custom format. The file is written under a temporary name in the same folder
    /// and renamed only when complete; on failure or cancel the partial file is deleted.
    /// </summary>
    public async Task<OperationResult> BackupAsync(DatabaseConnection connection, string filePath, IProgress<string>? progress, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var database = connection.DefaultDatabase;
        // pg_dump writes next to the target, e.g. sales.dump.partial, so that an incomplete dump
        // is never found under the final name.
        var partial = filePath + ".partial";
        try
        {
            // Creates the target folder and any missing parents; it does nothing when they already
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            progress?.Report($"Backing up {database}…");
            var (exitCode, errors) = await PsqlTools.RunAsync("pg_dump",
                ["--format=custom", "--file=" + partial, .. ToolArguments(connection.ConnectionString)],
                ToolEnvironment(connection.ConnectionString), progress, ct).ConfigureAwait(false);
            // A failed dump may leave a partial file behind, so it is deleted before the failure
            // is returned.
            if (exitCode != 0)
            {
                TryDelete(partial);
                return OperationResult.Fail($"pg_dump failed: {FirstLines(errors)}", null, watch.ElapsedMilliseconds);
            }
            // With overwrite false an existing backup of the same name makes Move throw an
            // IOException, which is caught below and deletes the partial file.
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
        // Only OperationException (tool not found) is caught; a cancellation from RunAsync
        // propagates.
        try
        {
            // Managed hosts refuse to read role passwords, so they are left out.
            var (exitCode, errors) = await PsqlTools.RunAsync("pg_dumpall",
                ["--globals-only", "--no-role-passwords", "--file=" + filePath, .. ToolArguments(connection.ConnectionString, "--database=")],
                ToolEnvironment(connection.ConnectionString), null, ct).ConfigureAwait(false);
            // No time is measured, so a success reports 0 ms.
            if (exitCode == 0) return OperationResult.Ok("Saved the server's roles.", 0);
            // pg_dumpall may have started the file before failing, so whatever it wrote is
            // removed.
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
        // With no host, the option is omitted and the tool uses its own default.
        if (!string.IsNullOrEmpty(builder.Host)) arguments.Add("--host=" + builder.Host);
        arguments.Add("--port=" + builder.Port);
        if (!string.IsNullOrEmpty(builder.Username)) arguments.Add("--username=" + builder.Username);
        // An unnamed database falls back to "postgres", matching DescribeLocation.
        arguments.Add(databaseOption + (string.IsNullOrEmpty(builder.Database) ? "postgres" : builder.Database));
        // --no-password makes the tool fail at once instead of waiting at a prompt when PGPASSWORD
        // is missing or wrong.
        arguments.Add("--no-password");
        return arguments;
    }

    /// <summary>The password and the SSL mode go to the tool through libpq's environment variables.</summary>
    private static Dictionary<string, string> ToolEnvironment(string connectionString)
    {
        var builder = Builder(connectionString);
        // Npgsql's Timeout and libpq's PGCONNECT_TIMEOUT are both in seconds, so the value passes
        // through unchanged.
        var environment = new Dictionary<string, string> { ["PGCONNECT_TIMEOUT"] = builder.Timeout.ToString() };
        if (!string.IsNullOrEmpty(builder.Password)) environment["PGPASSWORD"] = builder.Password;
        // Maps Npgsql's enum names to the values libpq expects; Prefer and any other mode become
        // "prefer".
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

    /// <summary>
    /// "line1\nline2\nline3\nline4" becomes "line1 line2 line3", and empty stderr becomes "no
    /// reason was given."
    /// </summary>
    private static string FirstLines(string errors) =>
        errors.Length == 0 ? "no reason was given." : string.Join(" ", errors.Split('\n').Take(3).Select(l => l.Trim()));

    private static void TryDelete(string path)
    {
        // Failures are swallowed so that cleanup cannot replace the result or exception the caller
        // is about to see.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
