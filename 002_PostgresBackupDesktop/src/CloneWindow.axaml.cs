using Avalonia.Controls;
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>Dialog for cloning one PostgreSQL database into another, on any server.</summary>
public partial class CloneWindow : DialogWindow
{
    /// <summary>
    /// Refuses to close while the dialog's view-model is busy; closing then also cancels the
    /// operation and waits for it to stop.
    /// </summary>
    private readonly CloseWhileBusyGuard _closeGuard;

    /// <summary>
    /// Creates a Clone Database dialog window.
    /// </summary>
    public CloneWindow()
    {
        InitializeComponent();
        _closeGuard = new CloseWhileBusyGuard(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Without a CloneViewModel there is nothing to guard, so the window closes normally.
        if (DataContext is not CloneViewModel vm) return;

        // IsBusy is read once, at closing time; if the close goes ahead, the clone is cancelled
        // with a 15-second timeout for it to stop.
        _closeGuard.OnClosing(
            e,
            vm.IsBusy,
            title: "Clone in progress",
            message: "The clone is still running.\n\nClosing this window will cancel it. The target database may be left only partly copied; run the clone again to complete it.",
            cancelAndWait: () => vm.CancelAndWaitAsync(System.TimeSpan.FromSeconds(15)));
    }

    private void Clone_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            // Not awaited: progress and outcome reach the window through the IsBusy, HasResult and
            // ResultMessage bindings.
            vm.CloneAsync();
        }
    }

    private void BrowseTempFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            vm.BrowseForTempFolder();
        }
    }

    private void Finish_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            vm.ShowResultDialog();
        }

        CloseDialog(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // The IsNotBusy binding disables this button while a clone runs.
        CloseDialog(false);
    }
}
