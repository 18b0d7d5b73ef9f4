using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace PostgresBackup.Desktop;

/// <summary>
/// Running backups are one-folder-one-backup: two instances racing over the same folder would corrupt
/// retention's view of it and double every e-mail. The lock file only exists for crashed-while-running;
/// the OS drops it when we exit either way. The named pipe is how a second launch says "show yourself instead".
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream _lock;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(FileStream lockFile, string pipeName)
    {
        _lock = lockFile;
        _pipeName = pipeName;
    }

    /// <summary>null means another copy already has this settings file — it has been asked to come forwards.</summary>
    public static SingleInstance? TryClaim(string settingsPath)
    {
        // The key is the first 8 bytes of a SHA-256 of the upper-cased full path, written as 16
        // hex digits. Relative paths and case variants of one settings file therefore share a pipe
        // name.
        var key = Key(settingsPath);
        var pipeName = "PostgresBackup." + key;
        // The lock sits beside the settings file, so each settings folder has its own interlock.
        var lockPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath))!, "app.lock");
        try
        {
            // Kept open for the life of the process; FileShare.None is the whole interlock.
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            return new SingleInstance(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), pipeName);
        }
        catch (IOException) // another process holds it — that's the signal
        {
            AskRunningCopyToShow(pipeName);
            return null;
        }
        catch (UnauthorizedAccessException) // lock file in a broken place: run anyway, just unprotected
        {
            // GetTempFileName has already created the file, hence FileMode.Open. DeleteOnClose
            // removes it when this instance is disposed.
            return new SingleInstance(new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose), pipeName);
        }
    }

    public void Listen(Action show)
    {
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one server exists at a time and it is rebuilt each pass. The connection
                    // itself is the whole request, and nothing is read from it.
                    await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(token);
                    // This runs on a thread-pool thread, so show has to marshal to the UI thread
                    // itself.
                    show();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false); // a stray connect-and-drop; don't spin
                }
            }
        }, token);
    }

    private static void AskRunningCopyToShow(string pipeName)
    {
        // If it won't answer there is nothing more to do; this launch exits either way.
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Connecting is the whole message; this waits up to two seconds for the listener.
            client.Connect(2000);
        }
        catch
        {
        }
    }

    private static string Key(string settingsPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(settingsPath).ToUpperInvariant())), 0, 8);

    public void Dispose()
    {
        // Cancelling ends the listener loop, and disposing the lock frees the file for the next
        // launch.
        _stop.Cancel();
        _lock.Dispose();
    }
}
