namespace PostgresBackup.Core.Models;

public class OperationResult
{
    public bool Succeeded { get; set; }
    public string Message { get; set; }
    public Exception? Error { get; set; }
    public long ElapsedMilliseconds { get; set; }

    /// <summary>Side issues worth surfacing that didn't fail the operation.</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Error stays null. Warnings is never null, because every result starts with an empty list.
    /// </summary>
    public static OperationResult Ok(string message, long elapsedMs) => new()
    {
        Succeeded = true,
        Message = message,
        ElapsedMilliseconds = elapsedMs
    };

    /// <summary>
    /// Elapsed time defaults to 0 when the caller does not pass it.
    /// </summary>
    public static OperationResult Fail(string message, Exception? error = null, long elapsedMs = 0) => new()
    {
        Succeeded = false,
        Message = message,
        Error = error,
        ElapsedMilliseconds = elapsedMs
    };
}
