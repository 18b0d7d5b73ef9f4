using System.ComponentModel;
using System.Text.Json.Serialization;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Core.Models;

/// <summary>
/// Each setter raises PropertyChanged only when the value really differs, so assigning the same
/// value sends no notification.
/// </summary>
public class DatabaseConnection : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _connectionString = string.Empty;
    private string _notes = string.Empty;
    private DateTime? _lastSuccessfulTest;
    private bool _isValidated;

    /// <summary>
    /// Id raises no change notification. ForDatabase copies it, so a copy for another database
    /// shares this Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string ConnectionString
    {
        get => _connectionString;
        set
        {
            if (_connectionString != value)
            {
                _connectionString = value;
                OnPropertyChanged(nameof(ConnectionString));
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set
        {
            if (_notes != value)
            {
                _notes = value;
                OnPropertyChanged(nameof(Notes));
            }
        }
    }

    public DateTime? LastSuccessfulTest
    {
        get => _lastSuccessfulTest;
        set
        {
            if (_lastSuccessfulTest != value)
            {
                _lastSuccessfulTest = value;
                OnPropertyChanged(nameof(LastSuccessfulTest));
            }
        }
    }

    /// <summary>
    /// Neither this nor LastSuccessfulTest is carried over by ForDatabase, so a copy for another
    /// database starts unvalidated with no test time.
    /// </summary>
    public bool IsValidated
    {
        get => _isValidated;
        set
        {
            if (_isValidated != value)
            {
                _isValidated = value;
                OnPropertyChanged(nameof(IsValidated));
            }
        }
    }

    private bool _backupGlobals;

    /// <summary>Also save the cluster-wide objects (its roles and the settings bound to them) alongside each database backup.</summary>
    public bool BackupGlobals
    {
        get => _backupGlobals;
        set
        {
            if (_backupGlobals != value)
            {
                _backupGlobals = value;
                OnPropertyChanged(nameof(BackupGlobals));
            }
        }
    }

    /// <summary>
    /// Falls back to "postgres" when the connection string names no database, whether the parsed
    /// name is null or empty.
    /// </summary>
    [JsonIgnore] public string DefaultDatabase => PostgresService.ParseDatabaseName(ConnectionString) is { Length: > 0 } db ? db : "postgres";

    /// <summary>
    /// The same connection pointed at another database - or this exact object if <paramref name="database"/> is blank.
    /// </summary>
    public DatabaseConnection ForDatabase(string database) => string.IsNullOrWhiteSpace(database) ? this : new DatabaseConnection
    {
        Id = Id,
        Name = Name + " / " + database,
        ConnectionString = PostgresService.ReplaceDatabase(ConnectionString, database.Trim()),
        Notes = Notes,
        BackupGlobals = BackupGlobals
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // Raised synchronously on the thread that set the property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
