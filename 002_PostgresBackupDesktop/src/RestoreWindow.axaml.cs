/*
 * Code-behind for a restore dialog that passes button clicks to the RestoreViewModel held in
 * DataContext and steps in when the window is closing. The close-while-busy guard is created once
 * in the constructor. On closing it receives the busy flag, warning text and a callback that
 * cancels the restore, waiting up to 15 seconds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class RestoreWindow : Dialogs.DialogWindow
{
    private readonly CloseWhileBusyGuard _closeGuard;

    public RestoreWindow()
    {
        InitializeComponent();
        _closeGuard = new CloseWhileBusyGuard(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Without a RestoreViewModel, closing goes ahead with no guard check.
        if (DataContext is not RestoreViewModel vm)
        {
            return;
        }

        _closeGuard.OnClosing(
            e,
            vm.IsBusy,
            title: "Restore in progress",
            message: "The restore is still running.\n\nClosing this window will cancel it. The target database may be left only partly restored; run the restore again to complete it.",
            cancelAndWait: () => vm.CancelAndWaitAsync(System.TimeSpan.FromSeconds(15)));
    }

    /// <summary>
    /// The returned task is not awaited, so the handler returns while the restore keeps running.
    /// </summary>
    private void Restore_Click(object? sender, RoutedEventArgs e) =>
        (DataContext as RestoreViewModel)?.RestoreAsync();

    private void Browse_Click(object? sender, RoutedEventArgs e) =>
        (DataContext as RestoreViewModel)?.BrowseForBackup();

    private void Finish_Click(object? sender, RoutedEventArgs e)
    {
        (DataContext as RestoreViewModel)?.ShowResultDialog();
        // The dialog closes with true even when DataContext is not a RestoreViewModel.
        CloseDialog(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => CloseDialog(false);
}
