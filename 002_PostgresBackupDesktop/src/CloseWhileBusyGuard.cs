using System.ComponentModel;
using Avalonia.Controls;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// Keeps an operation window from closing while its work is still running.
///
/// A close request while busy is cancelled and the user is asked first. On
/// confirmation the work is cancelled and awaited, and only then does the window
/// close for real.
/// </summary>
public sealed class CloseWhileBusyGuard
{
    private readonly Window _window;
    private bool _confirmed;
    private bool _cancelling;

    public CloseWhileBusyGuard(Window window) => _window = window;

    public async void OnClosing(CancelEventArgs e, bool isBusy, string title, string message, Func<Task> cancelAndWait)
    {
        // Returns at once after confirmation, so the window's Close below passes through this
        // handler.
        if (_confirmed || !isBusy)
            return;

        // Set before the first await, because the window reads e.Cancel as soon as this async void
        // method yields.
        e.Cancel = true;
        // A second close request during cancellation is refused without asking again.
        if (_cancelling)
            return;

        if (!MessageBoxWindow.Confirm($"{message}\n\nClose anyway?", title, DialogIcon.Warning, defaultNo: true, owner: _window))
            return;

        _cancelling = true;
        // Disabled so no further input starts work while cancellation is awaited.
        _window.IsEnabled = false;
        try
        {
            await cancelAndWait();
        }
        finally
        {
            // Latched, not retried: failing to cancel should not trap the window
            // forever.
            _confirmed = true;
            _window.Close();
        }
    }
}
