namespace PostgresBackup.Core.Services;

/// <summary>
/// Only Running means fully started. Starting is already running but not yet ready.
/// </summary>
public enum LaunchAgentState
{
    /// <summary>The agent is not installed.</summary>
    NotInstalled,

    /// <summary>Installed, but not running.</summary>
    Stopped,

    /// <summary>Running, but not finished starting.</summary>
    Starting,

    /// <summary>Running.</summary>
    Running
}
