/*
 * Hosts an update view model in a dialog, which closes on the button or when the model raises
 * CloseRequested.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class UpdateWindow : DialogWindow
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    public UpdateWindow(UpdateViewModel vm) : this()
    {
        DataContext = vm;
        vm.CloseRequested += Close;
    }

    /// <summary>
    /// Runs on every close path, so the model's OnClosing sees each close before the base handling.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        (DataContext as UpdateViewModel)?.OnClosing();
        base.OnClosing(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
