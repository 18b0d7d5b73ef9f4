namespace PostgresBackup.Desktop.Mvvm;

/// <summary>One entry of an hour or minute dropdown: the value stored and the text shown.</summary>
public sealed record TimeOption(int Value, string Label);
