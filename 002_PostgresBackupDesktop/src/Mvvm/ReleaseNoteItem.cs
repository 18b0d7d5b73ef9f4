/*
 * Turns one release note into display values: a "v"-prefixed version, a localized date, flags
 * comparing it with the running version, and a labelled list of changes.
 */
using System.Globalization;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>One change within a release note.</summary>
public sealed record ChangeItem(string Kind, string Label, string Text);

public sealed class ReleaseNoteItem
{
    public ReleaseNoteItem(ReleaseNote note, string currentVersion)
    {
        Version = "v" + note.Version;
        Title = note.Title;
        // A date in yyyy-MM-dd form is shown with the full month name in the current culture; any
        // other text is shown unchanged.
        DateText = DateTime.TryParseExact(note.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)
            : note.Date;
        IsNew = UpdateService.IsNewer(note.Version, currentVersion);
        // Set when neither version is newer than the other, so a note can never be both new and
        // installed.
        IsInstalled = !IsNew && !UpdateService.IsNewer(currentVersion, note.Version);
        Changes = note.Changes.Select(c =>
        {
            // A null type becomes empty, and an unknown type such as "security" keeps its
            // lowercase text as Kind, with the label "Changed".
            var kind = (c.Type ?? "").ToLowerInvariant();
            var label = kind switch
            {
                "new" => "New",
                "improved" => "Improved",
                "fixed" => "Fixed",
                _ => "Changed"
            };
            return new ChangeItem(kind, label, c.Text);
        }).ToList();
    }

    public string Version { get; }
    public string Title { get; }
    public string DateText { get; }
    public bool IsNew { get; }

    /// <summary>True only for the release whose version matches this build.</summary>
    public bool IsInstalled { get; }
    public IReadOnlyList<ChangeItem> Changes { get; }
}
