using Avalonia.Controls;

namespace PostgresBackup.Desktop.Dialogs;

/// <summary>The base of every dialog: centred on its owner, out of the taskbar, closed with a result.</summary>
public class DialogWindow : Window
{
    public DialogWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
    }

    /// <summary>What <see cref="CloseDialog"/> closed with; null when the window was closed another way.</summary>
    public bool? Result { get; private set; }

    public void CloseDialog(bool result)
    {
        Result = result;
        Close(result);
    }
}
