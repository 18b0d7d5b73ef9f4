/*
 * Keeps the main window from closing silently during backup work: on close it hands a
 * CloseWhileBusyGuard the running flag, a warning message and a cancel callback that waits up to
 * 15 seconds.
 */
using System.Windows;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
    private readonly CloseWhileBusyGuard _closeGuard;

    public MainWindow()
    {
        InitializeComponent();
        _closeGuard = new CloseWhileBusyGuard(this);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Without a MainViewModel there is no work to guard.
        if (DataContext is not MainViewModel vm) return;
        _closeGuard.OnClosing(
            e,
            vm.IsWorkRunning,
            "Backup in progress",
            $"{vm.RunningWorkDescription} is still running.\n\n" +
            "Closing PostgresBackup now will cancel it, and the incomplete backup file will be deleted.",
            () => vm.CancelWorkAsync(TimeSpan.FromSeconds(15)));
    }
}
