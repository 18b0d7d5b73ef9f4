/*
 * Hosts the clone operation. Its buttons hand work to the CloneViewModel found in DataContext, and
 * each handler does nothing when DataContext is something else. Closing goes through a
 * CloseWhileBusyGuard, so a close during a running clone is held back, confirmed, and completed
 * only after the view model's cancel-and-wait task ends.
 */
using System.ComponentModel;
using System.Windows;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class CloneWindow : Window
{
    private readonly CloseWhileBusyGuard _closeGuard;

    public CloneWindow()
    {
        InitializeComponent();
        // Created once per window, so the guard keeps its confirmation state across repeated close
        // attempts.
        _closeGuard = new CloseWhileBusyGuard(this);
    }

    // Closing the window while a clone runs asks first, then cancels the clone
    // and waits for it before the window goes away.
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Without a CloneViewModel the close goes ahead unguarded.
        if (DataContext is not CloneViewModel vm)
            return;

        _closeGuard.OnClosing(e, vm.IsBusy, "Clone in progress",
            "The clone is still running.\n\nClosing this window will cancel it. The target database may be left only partly copied; run the clone again to complete it.",
            () => vm.CancelAndWaitAsync(TimeSpan.FromSeconds(15)));
    }

    private void Clone_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            vm.CloneAsync();
        }
    }

    private void BrowseTempFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            vm.BrowseForTempFolder();
        }
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CloneViewModel vm)
        {
            // The result dialog is shown before the window closes with a true result.
            vm.ShowResultDialog();
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
