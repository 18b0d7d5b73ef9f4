namespace PostgresBackup.Core;

/// <summary>
/// A failure that should be shown to the user as-is, without the stack trace -- for example "no S3 connection is selected".
/// </summary>
public class OperationException : Exception
{
    /// <summary>
    /// The message is shown as it stands, so it should be written for the user.
    /// </summary>
    public OperationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying cause attached while the user sees only the message.
    /// </summary>
    public OperationException(string message, Exception inner) : base(message, inner)
    {
    }
}
