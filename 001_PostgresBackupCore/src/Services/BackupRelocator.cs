using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Services;

/// <summary>
/// Lets Backup History follow a backup file that moved: either it moves the file (with its
/// roles file) to another folder, or it points at a file the user found there. It never
/// overwrites a file. Updating the history itself is the caller's part.
/// </summary>
public static class BackupRelocator
{
    public enum Outcome
    {
        /// <summary>The file was moved by us.</summary>
        Moved,

        /// <summary>The file was already at the new place; only the history follows it.</summary>
        Found,

        Failed
    }

    public sealed class Result
    {
        public Outcome Outcome { get; init; }
        public string? NewPath { get; init; }
        public string Message { get; init; } = string.Empty;
        public bool Ok => Outcome != Outcome.Failed;
    }

    /// <summary>
    /// Where the file will land: the picked file when there is one, otherwise the backup's name in
    /// the new folder; empty when the folder is blank.
    /// </summary>
    public static string TargetPath(string currentPath, string newFolder, string? pickedFile)
    {
        if (!string.IsNullOrWhiteSpace(pickedFile)) return Path.GetFullPath(pickedFile.Trim());
        if (string.IsNullOrWhiteSpace(newFolder)) return string.Empty;
        var folder = Path.GetFullPath(newFolder.Trim());
        var target = Path.GetFullPath(Path.Combine(folder, Path.GetFileName(currentPath)));
        return Path.GetDirectoryName(target) == folder.TrimEnd(Path.DirectorySeparatorChar) ? target : string.Empty;
    }

    /// <summary>Moves the file to the target, or accepts one already there; expected failures are returned, not thrown.</summary>
    public static Task<Result> RelocateAsync(string currentPath, string targetPath) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(targetPath))
            return Failed("Choose the folder the backup should be in.");
        var name = Path.GetFileName(targetPath);
        var folder = Path.GetDirectoryName(targetPath) ?? targetPath;
        if (string.Equals(Path.GetFullPath(currentPath), targetPath, StringComparison.OrdinalIgnoreCase) && File.Exists(targetPath))
            return Failed("The backup is already in that folder.");

        if (File.Exists(currentPath))
        {
            if (File.Exists(targetPath))
                return Failed($"{folder} already has a file named {name}. Nothing was moved.");
            try
            {
                Directory.CreateDirectory(folder);
                // Between drives this copies and then deletes, which can take a while.
                File.Move(currentPath, targetPath, overwrite: false);
                var globals = BackupRecord.GlobalsPathFor(currentPath);
                var newGlobals = BackupRecord.GlobalsPathFor(targetPath);
                if (File.Exists(globals) && !File.Exists(newGlobals)) File.Move(globals, newGlobals);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Failed($"The backup couldn't be moved to {folder}: {ex.Message}");
            }
            return new Result { Outcome = Outcome.Moved, NewPath = targetPath, Message = $"Moved {name} to {folder}." };
        }

        if (File.Exists(targetPath))
            return new Result { Outcome = Outcome.Found, NewPath = targetPath, Message = $"Backup History now points to {targetPath}." };
        return Failed($"There is no {name} in {folder}, and the backup isn't at its old place either. Choose the file itself if it was renamed.");
    });

    private static Result Failed(string message) => new() { Outcome = Outcome.Failed, Message = message };
}
