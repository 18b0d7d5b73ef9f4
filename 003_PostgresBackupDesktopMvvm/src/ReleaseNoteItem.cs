using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>One change in a release note: its kind, display label and text.</summary>
public sealed record ChangeItem(string Kind, string Label, string Text);

/// <summary>One display-formatted release note for the What's-new window.</summary>
public sealed class ReleaseNoteItem
{
    public ReleaseNoteItem(ReleaseNote note, string currentVersion)
    {
        // For example, note version "2.8" is shown as "v2.8".
        Version = "v" + note.Version;
        Title = note.Title;
        // Render the ISO yyyy-MM-dd as "January 17, 2028", with the month in the machine's
        // language. If it can't be parsed, show it unchanged rather than guess.
        DateText = DateTime.TryParseExact(note.Date, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture)
            : note.Date;
        // When the running version is newer, both flags are false: an older note.
        IsNew = UpdateService.IsNewer(note.Version, currentVersion);
        // Compared by version, not by exact match: neither side newer means this is the
        // version running now.
        IsInstalled = !IsNew && !UpdateService.IsNewer(currentVersion, note.Version);
        // Each change gets a display label from its type.
        Changes = note.Changes
            .Select(c =>
            {
                // A null type becomes "" and so "Changed". Lower-casing makes "NEW" and "new"
                // alike.
                var kind = (c.Type ?? "").ToLowerInvariant();
                var label = kind switch
                {
                    "new" => "New",
                    "improved" => "Improved",
                    "fixed" => "Fixed",
                    _ => "Changed",
                };
                // Kind keeps the lower-cased raw type even for unknown values, e.g. "Security"
                // gives kind "security" with label "Changed".
                return new ChangeItem(kind, label, c.Text);
            })
            .ToList();
    }

    /// <summary>The version tag (e.g. "v2.8").</summary>
    public string Version { get; }
    /// <summary>The release headline.</summary>
    public string Title { get; }
    /// <summary>The release date, formatted for display.</summary>
    public string DateText { get; }
    /// <summary>True when this version is newer than the version running now.</summary>
    public bool IsNew { get; }
    /// <summary>True when this version is the one already installed.</summary>
    public bool IsInstalled { get; }
    /// <summary>The artifact's change items (kind + label + text), in order.</summary>
    public IReadOnlyList<ChangeItem> Changes { get; }
}
