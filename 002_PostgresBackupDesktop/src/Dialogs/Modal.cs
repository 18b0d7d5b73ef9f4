using Avalonia.Controls;
using Avalonia.Threading;

namespace PostgresBackup.Desktop.Dialogs;

/// <summary>
/// Shows a dialog and returns only once it has closed, as the callers read its outcome right away.
/// The UI thread keeps running meanwhile in a nested dispatcher frame.
/// </summary>
public static class Modal
{
    /// <summary>The dialog's result (see <see cref="DialogWindow.Result"/>), or null when it was just closed.</summary>
    public static bool? Show(Window dialog, Window? owner)
    {
        var frame = new DispatcherFrame();
        dialog.Closed += (_, _) => frame.Continue = false;
        // A dialog needs a visible owner; while the app sits in the tray it stands on its own.
        if (owner is { IsVisible: true })
            _ = dialog.ShowDialog(owner);
        else
            dialog.Show();
        Dispatcher.UIThread.PushFrame(frame);
        return (dialog as DialogWindow)?.Result;
    }
}
