using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using PostgresBackup.Core.Models;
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

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Without a MainViewModel as DataContext, the window closes with no confirmation.
        if (DataContext is not MainViewModel vm)
            return;
        _closeGuard.OnClosing(e, vm.IsWorkRunning,
            title: "Backup in progress",
            message: $"{vm.RunningWorkDescription} is still running.\n\nClosing PostgresBackup now will cancel it, and the incomplete backup file will be deleted.",
            cancelAndWait: () => vm.CancelWorkAsync(TimeSpan.FromSeconds(15)));
    }

    public static readonly IValueConverter BoolText = new FuncValueConverter<bool, string, string>(
        (value, parameter) =>
        {
            var parts = (parameter ?? string.Empty).Split('|');
            // Parameter "Yes|No" gives "Yes" for true and "No" for false. Without a "|", false
            // gives an empty string.
            return value ? parts[0] : parts.ElementAtOrDefault(1) ?? string.Empty;
        });

    /// <summary>
    /// Only null or empty shows "Ready". A whitespace-only status is shown as is.
    /// </summary>
    public static readonly IValueConverter ReadyIfEmpty = new FuncValueConverter<string?, string>(
        status => string.IsNullOrEmpty(status) ? "Ready" : status);
}
