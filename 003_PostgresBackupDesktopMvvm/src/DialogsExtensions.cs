namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Named helpers over <see cref="IDialogs.Show"/> — one per severity, so call sites read as
/// what they are.
/// </summary>
public static class DialogsExtensions
{
    /// <summary>
    /// Each helper only fixes the icon. The owner defaults to DialogOwner.None, as at any other
    /// call site.
    /// </summary>
    public static void Info(this IDialogs d, string message, string title, DialogOwner owner = DialogOwner.None)
        => d.Show(message, title, DialogIcon.Information, owner);

    public static void Warn(this IDialogs d, string message, string title, DialogOwner owner = DialogOwner.None)
        => d.Show(message, title, DialogIcon.Warning, owner);

    public static void Error(this IDialogs d, string message, string title, DialogOwner owner = DialogOwner.None)
        => d.Show(message, title, DialogIcon.Error, owner);
}
