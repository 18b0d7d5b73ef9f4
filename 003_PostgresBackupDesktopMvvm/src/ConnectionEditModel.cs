using PostgresBackup.Core;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Adds or edits a server: either its parts one by one, or a whole connection string pasted from
/// the provider (key/value or postgresql:// URI). The password lives only in the connection string,
/// so it is part of what <see cref="BuildConnectionString"/> returns.
/// </summary>
public class ConnectionEditModel : ViewModelBase
{
    private string _name = string.Empty, _host = "localhost", _database = "postgres", _username = "postgres";
    private string _password = string.Empty, _connectionString = string.Empty, _notes = string.Empty;
    private int _port = 5432;
    private bool _backupGlobals;

    /// <summary>Settings of a stored connection that have no field of their own, e.g. "SSL Mode"; kept as they were.</summary>
    private Dictionary<string, string> _otherSettings = new(StringComparer.OrdinalIgnoreCase);

    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    public string Host { get => _host; set { if (SetProperty(ref _host, value ?? string.Empty)) OnPropertyChanged(nameof(Hint)); } }
    public int Port { get => _port; set { if (SetProperty(ref _port, value)) OnPropertyChanged(nameof(Hint)); } }
    public string Database { get => _database; set => SetProperty(ref _database, value ?? string.Empty); }
    public string Username { get => _username; set => SetProperty(ref _username, value ?? string.Empty); }
    public string Password { get => _password; set => SetProperty(ref _password, value ?? string.Empty); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
    public bool BackupGlobals { get => _backupGlobals; set => SetProperty(ref _backupGlobals, value); }

    /// <summary>A pasted connection string; when set it wins over the separate fields.</summary>
    public string ConnectionString
    {
        get => _connectionString;
        set { if (SetProperty(ref _connectionString, value ?? string.Empty)) OnPropertyChanged(nameof(Hint)); }
    }

    /// <summary>Advice for a host and port the provider doesn't accept for backups, or null.</summary>
    public string? Hint => string.IsNullOrWhiteSpace(ConnectionString)
        ? ConnectionHints.For(Host, Port)
        : ConnectionHints.ForConnectionString(ConnectionString);

    /// <summary>The connection string to store: the pasted one in key/value form, or one made from the fields.</summary>
    public string BuildConnectionString()
    {
        if (!string.IsNullOrWhiteSpace(ConnectionString)) return PostgresService.Normalize(ConnectionString);
        var builder = new Npgsql.NpgsqlConnectionStringBuilder();
        foreach (var (key, value) in _otherSettings) builder[key] = value;
        builder.Host = Host.Trim();
        builder.Port = Port;
        builder.Database = Database.Trim();
        builder.Username = Username.Trim();
        if (Password.Length > 0) builder.Password = Password;
        return builder.ConnectionString;
    }

    /// <summary>Fills the fields from a stored connection string, for editing.</summary>
    public void PopulateFromConnectionString(string connectionString)
    {
        var parts = ConnectionStrings.Parse(connectionString);
        Host = parts.Host;
        Port = parts.Port == 0 ? 5432 : parts.Port;
        Database = parts.Database;
        Username = parts.Username;
        Password = parts.Password;
        _otherSettings = new Dictionary<string, string>(parts.Options, StringComparer.OrdinalIgnoreCase);
        ConnectionString = string.Empty;
    }
}
