namespace PostgresBackup.Core.Services;

/// <summary>The site's answer at /api/version: the newest release, its installer and the release notes.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    /// <summary>The installer's address; it must be on the app's own site.</summary>
    public string? Download { get; set; }

    /// <summary>The installer's SHA-256 as 64 hex characters.</summary>
    public string? Sha256 { get; set; }

    public string? NotesUrl { get; set; }
    public List<ReleaseNote>? Releases { get; set; }
}

/// <summary>One release in the manifest.</summary>
public sealed class ReleaseNote
{
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    /// <summary>ISO yyyy-MM-dd, kept as text so an odd date still shows.</summary>
    public string Date { get; set; } = string.Empty;

    public List<ReleaseChange> Changes { get; set; } = new();
}

/// <summary>One change in a release: its kind ("new", "improved", "fixed") and what it says.</summary>
public sealed class ReleaseChange
{
    public string? Type { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>What a check found: the manifest and whether it is newer, or why there is none.</summary>
public sealed record UpdateCheckResult(UpdateManifest? Manifest, bool UpdateAvailable, string? Error);

/// <summary>An update or download failure whose message is written for the user.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
    public UpdateException(string message, Exception inner) : base(message, inner) { }
}
