using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// Moves a backup's file to a folder the user picks and keeps its log entry pointing
/// at it, so backups can move from one drive to another without deleting anything.
/// </summary>
public partial class RelocateBackupWindow : Window
{
    private readonly RelocateBackupViewModel _vm;

    public RelocateBackupWindow(RelocateBackupViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Loaded += (_, _) =>
        {
            FolderBox.Focus();
            // Caret at the end, so the folder it was last read from is what gets
            // edited rather than what gets typed over.
            FolderBox.CaretIndex = FolderBox.Text.Length;
        };
    }

    /// <summary>The outcome, left behind after the dialog closes.</summary>
    public BackupRelocator.Result Result { get; private set; }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = _vm.FileExists ? "Choose the folder to move the backup to" : "Choose the folder the backup is in now",
            InitialDirectory = Directory.Exists(_vm.NewFolder) ? _vm.NewFolder : null,
        };
        // Only a confirmed pick changes the folder; cancelling leaves what was typed.
        if (dialog.ShowDialog(this) == true) _vm.NewFolder = dialog.FolderName;
    }

    private void PickFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = $"Find the backup ({_vm.FileName})",
            Filter = "Backups (*.dump;*.backup;*.sql;*.tar)|*.dump;*.backup;*.sql;*.tar|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(_vm.NewFolder) ? _vm.NewFolder : null,
            CheckFileExists = true,
        };
        // CheckFileExists ensures the picked path exists at the moment it is chosen; it can still
        // vanish before Save.
        if (dialog.ShowDialog(this) == true) _vm.PickFile(dialog.FileName);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ignores Enter or double clicks while a move is already under way.
        if (_vm.IsBusy) return;

        var target = _vm.TargetPath;
        if (string.IsNullOrWhiteSpace(_vm.NewFolder) || string.IsNullOrWhiteSpace(target))
        {
            _vm.Error = "Choose a folder.";
            return;
        }
        // A file is offered here under the same name as the one it replaced. If its size
        // doesn't match the record, it is almost certainly a different backup and pointing
        // this entry at it would restore the wrong data without complaint.
        if (File.Exists(target) && _vm.SizeLooksWrong(target))
        {
            if (MessageBox.Show(this,
                    $"{Path.GetFileName(target)} isn't the size this backup was when it was taken, so it may be a different file.\n\nUse it anyway?",
                    "Change backup location", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Set before awaiting, so OnClosing refuses to close until the move settles.
        _vm.IsBusy = true;
        SaveButton.IsEnabled = false;
        BackupRelocator.Result result;
        try
        {
            result = await _vm.RelocateAsync();
        }
        finally
        {
            _vm.IsBusy = false;
            SaveButton.IsEnabled = true;
        }

        if (!result.Ok)
        {
            _vm.Error = result.Message;
            return;
        }
        // Result is set only on success, so after a cancel it keeps its default.
        Result = result;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Moving a file between drives can take a while; don't lose track of it.
        if (_vm.IsBusy) e.Cancel = true;
        base.OnClosing(e);
    }
}
