using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace PostgresBackup.Core;

/// <summary>
/// Finds the PostgreSQL client tools (pg_dump, pg_dumpall, pg_restore, psql) and runs them, keeping
/// track of every process it starts so that none is left behind once we are idle again.
/// </summary>
public static class PsqlTools
{
    private static readonly ConcurrentDictionary<int, Process> Running = new();
    private static readonly Lazy<string?> Folder = new(FindFolder);

    /// <summary>How many pg_restore jobs run at once when the user leaves it on automatic.</summary>
    public static int DefaultRestoreJobs => Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

    /// <summary>pg_restore and psql were both found.</summary>
    public static bool IsAvailable => Find("pg_restore") is not null && Find("psql") is not null;

    /// <summary>The full path of a tool, or null when it isn't installed.</summary>
    public static string? Find(string tool)
    {
        var folder = Folder.Value;
        return folder is null || !File.Exists(Path.Combine(folder, Exe(tool))) ? null : Path.Combine(folder, Exe(tool));
    }

    /// <summary>Completes "Using … ." in the log.</summary>
    public static string Describe()
    {
        var pgDump = Find("pg_dump");
        if (pgDump is null) return "no PostgreSQL client tools (managed copy only)";
        try
        {
            using var p = Process.Start(new ProcessStartInfo(pgDump, "--version") { RedirectStandardOutput = true, UseShellExecute = false })!;
            var version = System.Text.RegularExpressions.Regex.Match(p.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+").Value;
            p.WaitForExit();
            return $"PostgreSQL {version} client tools in {Folder.Value}";
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return $"the PostgreSQL client tools in {Folder.Value}";
        }
    }

    /// <summary>Ends every tool process this process started that is still running. Never throws.</summary>
    public static void KillAll()
    {
        foreach (var process in Running.Values)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch { }
        }
    }

    /// <summary>
    /// Runs a tool to the end and returns its exit code and what it wrote to stderr. Each stderr
    /// line also goes to <paramref name="progress"/>. Cancelling kills the tool and throws
    /// <see cref="OperationCanceledException"/> once it has exited.
    /// </summary>
    public static async Task<(int ExitCode, string Errors)> RunAsync(string tool, IEnumerable<string> arguments,
        IDictionary<string, string> environment, IProgress<string>? progress, CancellationToken ct)
    {
        var path = Find(tool) ?? throw new OperationException($"{tool} was not found. Install the PostgreSQL client tools.");
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        foreach (var (key, value) in environment) info.Environment[key] = value;

        using var process = new Process { StartInfo = info };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not { Length: > 0 } line) return;
            lock (errors) errors.AppendLine(line);
            progress?.Report(line);
        };
        process.OutputDataReceived += (_, _) => { };
        process.Start();
        Running[process.Id] = process;
        try
        {
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            using (ct.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } }))
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            lock (errors) return (process.ExitCode, errors.ToString().Trim());
        }
        finally
        {
            Running.TryRemove(process.Id, out _);
        }
    }

    private static string Exe(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    /// <summary>A folder holding pg_dump: PATH first, then the usual install places, newest version first.</summary>
    private static string? FindFolder()
    {
        var candidates = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        var roots = OperatingSystem.IsWindows()
            ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL") }
            : new[] { "/usr/lib/postgresql", "/opt/homebrew/opt", "/Applications/Postgres.app/Contents/Versions" };
        foreach (var root in roots.Where(Directory.Exists))
        {
            candidates.AddRange(Directory.GetDirectories(root)
                .OrderByDescending(d => int.TryParse(new string(Path.GetFileName(d).Where(char.IsDigit).ToArray()), out var v) ? v : 0)
                .Select(d => Path.Combine(d, "bin")));
        }
        return candidates.FirstOrDefault(c => File.Exists(Path.Combine(c, Exe("pg_dump"))));
    }
}
