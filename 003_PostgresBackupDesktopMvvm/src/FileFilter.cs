namespace PostgresBackup.Desktop.Mvvm;

/// <summary>A labelled set of glob patterns for a file dialog.</summary>
/// <param name="Name">Shown in the dialog's file-type menu.</param>
/// <param name="Patterns">One or more glob patterns, e.g. <c>"*.dump"</c>.</param>
public sealed record FileFilter(string Name, params string[] Patterns);
