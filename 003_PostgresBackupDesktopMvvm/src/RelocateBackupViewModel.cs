using System;
using System.IO;
using System.Threading.Tasks;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Lets Backup History follow a backup file that moved: nothing here expects you to open File
/// Explorer and correct the database afterwards. The new folder can be typed (a network share
/// included) or picked; when the time is right, the page hands the arguments to
/// <see cref="BackupRelocator"/>.
/// </summary>
public class RelocateBackupViewModel : ViewModelBase
{
    private readonly BackupRecord _record;
    private string _newFolder;
    private string _pickedFile;
    private string _error;
    private bool _isBusy;

    public RelocateBackupViewModel(BackupRecord record)
    {
        _record = record;

        CurrentPath = record.FilePath;
        FileName = Path.GetFileName(record.FilePath);
        // Checked once here. A file that appears or vanishes later does not change FileExists or
        // the explanation.
        FileExists = File.Exists(record.FilePath);

        // Start from where the file used to be: usually it is one folder away (a rename, or
        // a move on the same drive), and the user only has to fix the last bit.
        _newFolder = Path.GetDirectoryName(record.FilePath) ?? string.Empty;
    }

    /// <summary>What the page shows about the backup being followed.</summary>
    public string JobName => _record.JobName;
    public DateTime StartedAt => _record.StartedAt;
    public long SizeBytes => _record.SizeBytes;

    /// <summary>Where Backup History has the file written down.</summary>
    public string CurrentPath { get; }
    public string FileName { get; }

    /// <summary>Whether the file is where it was last seen. Normally it isn't — that's the
    /// whole point of this page.</summary>
    public bool FileExists { get; }

    public string CurrentStatus => FileExists
        ? "The backup file is at this location."
        : "The backup file isn't at this location anymore.";

    public string NewFolder
    {
        get => _newFolder;
        set
        {
            // Null is stored as empty. An unchanged value returns early, so the picked file
            // survives.
            if (!SetProperty(ref _newFolder, value ?? string.Empty)) return;
            // Looking in a folder supersedes a picked file: picking one is how the user says
            // "exactly this one", and editing the folder afterwards means they changed their
            // mind. Without this the folder box would be inert after a single pick.
            PickedFile = null;
            Refresh();
        }
    }

    /// <summary>An exact file the user picked. When set, it wins over the folder.</summary>
    public string PickedFile
    {
        get => _pickedFile;
        private set
        {
            if (SetProperty(ref _pickedFile, value)) Refresh();
        }
    }

    /// <summary>Pick a specific file. Also retargets the folder box, so the folder, the
    /// picked file and the target path stay in agreement.</summary>
    public void PickFile(string path)
    {
        // Writes the field directly, because the NewFolder setter would clear the file being
        // picked. The folder is set before PickedFile so Refresh sees both.
        _newFolder = Path.GetDirectoryName(path) ?? string.Empty;
        OnPropertyChanged(nameof(NewFolder));
        PickedFile = path;
    }

    /// <summary>The path the file will land at, or empty when nothing sensible can be said
    /// yet (empty folder box, or a name that would escape the folder).</summary>
    public string TargetPath
    {
        get
        {
            // Any exception from the relocator yields an empty path, so the bound text shows
            // nothing instead of failing.
            try { return BackupRelocator.TargetPath(CurrentPath, NewFolder, PickedFile); }
            catch (Exception) { return string.Empty; }
        }
    }

    /// <summary>One sentence saying what Save will do, shown under the folder box. Mirrors the
    /// two cases the relocator actually has: moving a file that's there, or just pointing
    /// History at one the user found.</summary>
    public string Explanation
    {
        get
        {
            // Relies on FileExists from construction: a missing file is only pointed at, a present
            // one is moved.
            if (!FileExists)
            {
                return PickedFile == null
                    ? $"PostgresBackup will look for {FileName} in this folder and point Backup History at it. " +
                      "Renamed it? Choose the file instead."
                    : $"Backup History will point to {TargetPath}.";
            }

            return $"The file will be moved to {TargetPath}. It stays in Backup History, can still be restored, " +
                   "and still counts towards its job's \"keep last\" limit.";
        }
    }

    public string Error { get => _error; set => SetProperty(ref _error, value); }
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    /// <summary>
    /// Called for both folder and picked-file changes, so either one clears a stale error.
    /// </summary>
    private void Refresh()
    {
        // A changed target makes an earlier error stale, so clear it.
        Error = null;
        OnPropertyChanged(nameof(TargetPath));
        OnPropertyChanged(nameof(Explanation));
    }

    /// <summary>Whether the file at the given path differs in size from what History has
    /// recorded — the useful hint when someone picked "<i>the</i> backup" and chose the wrong
    /// one of several.</summary>
    public bool SizeLooksWrong(string path)
    {
        // Checked only when the original file is gone and a size was recorded. An unreadable path
        // gives false rather than a warning.
        if (FileExists || SizeBytes <= 0) return false;
        try { return new FileInfo(path).Length != SizeBytes; }
        catch (Exception) { return false; }
    }

    /// <summary>Applies the chosen target; throws what <see cref="BackupRelocator"/> would.</summary>
    public Task<BackupRelocator.Result> RelocateAsync() =>
        BackupRelocator.RelocateAsync(CurrentPath, TargetPath);
}
