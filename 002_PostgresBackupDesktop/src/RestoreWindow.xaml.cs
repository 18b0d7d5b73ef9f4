/*
 * Restore dialog code-behind: its buttons forward to the RestoreViewModel in DataContext, and
 * closing while a restore runs goes through a CloseWhileBusyGuard whose callback cancels it and
 * waits up to 15 seconds.
 */
using System.ComponentModel;
using System.Windows;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class RestoreWindow : Window
{
    private readonly CloseWhileBusyGuard _closeGuard;
    public RestoreWindow()
    {
        InitializeComponent();
        _closeGuard = new CloseWhileBusyGuard(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (DataContext is not RestoreViewModel vm) return;
        _closeGuard.OnClosing(
            e,
            vm.IsBusy,
            "Restore in progress",
            "The restore is still running.\n\n" +
            "Closing this window will cancel it. The target database may be left only partly restored; " +
            "run the restore again to complete it.",
            () => vm.CancelAndWaitAsync(TimeSpan.FromSeconds(15)));
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns while the restore keeps running.
        if (DataContext is RestoreViewModel vm) _ = vm.RestoreAsync();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is RestoreViewModel vm) vm.BrowseForBackup();
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        // The result dialog is shown before DialogResult is set, while this window is still open.
        if (DataContext is RestoreViewModel vm) vm.ShowResultDialog();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closing here still passes through OnClosing, so a running restore still prompts.
        DialogResult = false;
        Close();
    }
}
