using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup;
using Avalonia.Markup.Xaml;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// Moves a backup to a new folder, or points it at the file where it now is. Exposes <see cref="Result"/>; the caller
/// reloads after a successful save.
/// </summary>
public partial class RelocateBackupWindow : DialogWindow
{
    private readonly RelocateBackupViewModel _vm;

    // Parameterless ctor so the designer (and Avalonia's AXAML-loader) can construct it.
    public RelocateBackupWindow() : this(new RelocateBackupViewModel(new()))
    {
    }

    public RelocateBackupWindow(RelocateBackupViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Opened += (_, _) =>
        {
            FolderBox.Focus();
            // Caret at the end so typing extends the path; null text gives 0.
            FolderBox.CaretIndex = FolderBox.Text?.Length ?? 0;
        };
    }

    /// <summary>The outcome of the move (OK when it was saved); read by the dashboard after ShowDialog.</summary>
    public BackupRelocator.Result Result { get; private set; }

    private void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        // When the file still exists this is a move; otherwise the user is pointing at where it
        // now lies.
        var path = Mvvm.UiServices.Dialogs.PickFolder(
            _vm.FileExists ? "Choose the folder to move the backup to" : "Choose the folder the backup is in now",
            Directory.Exists(_vm.NewFolder) ? _vm.NewFolder : null);
        if (path is not null) _vm.NewFolder = path;
    }

    private void PickFile_Click(object? sender, RoutedEventArgs e)
    {
        var path = Mvvm.UiServices.Dialogs.PickFile($"Find the backup ({_vm.FileName})",
            [new FileFilter("Backups", ["*.dump", "*.backup", "*.sql", "*.tar"]),
             new FileFilter("All files", ["*"])],
            Directory.Exists(_vm.NewFolder) ? _vm.NewFolder : null);
        // The XAML shows this link only when the file is missing.
        if (path is not null) _vm.PickFile(path);
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm.IsBusy) return;                                              // no second move while the first is running
        var destination = _vm.TargetPath;
        if (string.IsNullOrWhiteSpace(_vm.NewFolder) || string.IsNullOrWhiteSpace(destination))
        {
            _vm.Error = "Choose a folder.";
            return;
        }

        // The picked file may not be this backup's: its size differs.
        if (File.Exists(destination) && _vm.SizeLooksWrong(destination) && !MessageBoxWindow.Confirm(
                $"{Path.GetFileName(destination)} isn't the size this backup was when it was taken, so it may be a different file.\n\nUse it anyway?",
                "Change backup location", DialogIcon.Warning, owner: this))
            return;

        // IsBusy is set before the await: OnClosing then refuses to close, and a second Save click
        // returns early.
        _vm.IsBusy = true;
        SaveButton.IsEnabled = false;
        BackupRelocator.Result result;
        // The finally clears IsBusy and re-enables Save even when RelocateAsync throws, so the
        // window can still be closed and retried.
        try
        {
            result = await _vm.RelocateAsync();
        }
        finally
        {
            _vm.IsBusy = false;
            SaveButton.IsEnabled = true;
        }
        // On failure Result keeps its default and the dialog stays open showing the message.
        if (!result.Ok) { _vm.Error = result.Message; return; }
        Result = result;
        CloseDialog(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => CloseDialog(false);

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (_vm.IsBusy) e.Cancel = true;       // no closing while the move is running
        base.OnClosing(e);
    }
}
