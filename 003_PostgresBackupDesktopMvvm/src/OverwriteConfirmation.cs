using System.Threading.Tasks;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Shared “does this overwrite anything?” check for Restore and the database move. Reports how
/// the target looks: a brand-new or empty database is reassuring, one that already holds tables
/// is flagged with a warning.
/// </summary>
public static class OverwriteConfirmation
{
    /// <returns>Yes (or Enter): carry on. No (or Esc): nothing was touched.</returns>
    public static async Task<bool> ConfirmAsync(
        PostgresService service,
        DatabaseConnection target,
        string operation,
        string sourceDescription,
        bool wipeTarget = false)
    {
        // null means the database does not exist, 0 means it exists and is empty, any other value
        // is its table count.
        int? tables;
        // A check that throws leaves the target unknown, so the user is asked with a warning.
        string? checkFailed = null;
        try { tables = await service.TryCountTablesAsync(target); }
        catch (Exception ex)
        {
            tables = null;
            checkFailed = ex.Message;
        }

        var where = PostgresService.DescribeLocation(target.ConnectionString);
        string status;
        DialogIcon icon;

        if (checkFailed is not null)
        {
            status = $"WARNING: the target database couldn't be checked ({checkFailed}). Anything already in it may be overwritten.";
            icon = DialogIcon.Warning;
        }
        else if (tables is null)
        {
            status = "The target database does not exist yet and will be created.";
            icon = DialogIcon.Question;
        }
        else if (tables == 0)
        {
            status = "The target database exists and is empty.";
            icon = DialogIcon.Question;
        }
        else if (wipeTarget)
        {
            status = $"WARNING: EVERYTHING in the target database will be deleted first — all {tables} tables " +
                     "and their data, plus views, functions and other objects. This cannot be undone.";
            icon = DialogIcon.Warning;
        }
        else
        {
            status = $"WARNING: the target database already contains {tables} tables. " +
                     "Tables with the same names will be dropped and replaced.";
            icon = DialogIcon.Warning;
        }

        // The title lowercases the operation, e.g. "Restore" gives "Confirm restore".
        return UiServices.Dialogs.Confirm(
            $"{operation} {sourceDescription}\n\ninto '{target.Name}' — {where}.\n\n{status}\n\nContinue?",
            $"Confirm {operation.ToLowerInvariant()}",
            icon);
    }
}
