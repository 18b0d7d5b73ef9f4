using System.Collections.ObjectModel;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Chooses a server and a database on it. Picking a server lists its databases; a database can
/// also be typed, since hosted servers often refuse the list, and where a missing target may be
/// created a new name is allowed.
/// </summary>
public class DatabasePicker : ViewModelBase
{
    private readonly PostgresService _service;
    private readonly bool _databaseRequired;
    private DatabaseConnection? _server;
    private string _databaseName = string.Empty;
    private bool _isLoadingDatabases;
    private string _databaseLoadError = string.Empty;
    private CancellationTokenSource? _loading;

    public DatabasePicker(PostgresService service, IList<DatabaseConnection> servers, bool databaseRequired = true, bool createMissingTarget = false)
    {
        _service = service;
        Servers = servers.ToList();
        _databaseRequired = databaseRequired;
        CreateMissingTarget = createMissingTarget;
    }

    public IReadOnlyList<DatabaseConnection> Servers { get; }

    /// <summary>Whether a name that isn't on the server may be typed: it will be created.</summary>
    public bool CreateMissingTarget { get; }

    /// <summary>The database names on the chosen server, once listed.</summary>
    public ObservableCollection<string> Databases { get; } = new();

    public DatabaseConnection? Server
    {
        get => _server;
        set
        {
            if (!SetProperty(ref _server, value)) return;
            _ = LoadDatabasesAsync();
            OnSelectionChanged();
        }
    }

    /// <summary>Never null.</summary>
    public string DatabaseName
    {
        get => _databaseName;
        set { if (SetProperty(ref _databaseName, value ?? string.Empty)) OnSelectionChanged(); }
    }

    public bool IsLoadingDatabases { get => _isLoadingDatabases; private set => SetProperty(ref _isLoadingDatabases, value); }

    /// <summary>Why the list couldn't be read, or empty.</summary>
    public string DatabaseLoadError
    {
        get => _databaseLoadError;
        private set { if (SetProperty(ref _databaseLoadError, value)) OnPropertyChanged(nameof(HideNewDbEntry)); }
    }

    /// <summary>
    /// True when the database is typed rather than only picked from the list: where a new one may
    /// be created, where it may be left blank, or when the server wouldn't list its databases.
    /// </summary>
    public bool HideNewDbEntry => CreateMissingTarget || !_databaseRequired || DatabaseLoadError.Length > 0;

    /// <summary>A typed name that isn't on the server, where that is allowed.</summary>
    public bool IsNewDatabase => CreateMissingTarget && Server is not null && DatabaseName.Trim().Length > 0 && !IsLoadingDatabases
                                 && !Databases.Contains(DatabaseName.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The chosen server pointed at the chosen database, or null when no server is chosen (or no
    /// database, where one is required). A blank database means the server's own default.
    /// </summary>
    public DatabaseConnection? Selected =>
        Server is null || (_databaseRequired && string.IsNullOrWhiteSpace(DatabaseName)) ? null : Server.ForDatabase(DatabaseName.Trim());

    /// <summary>Raised when the server or the database changes.</summary>
    public event Action? SelectionChanged;

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(IsNewDatabase));
        SelectionChanged?.Invoke();
    }

    /// <summary>Lists the chosen server's databases; an earlier listing still running is cancelled.</summary>
    public async Task LoadDatabasesAsync()
    {
        _loading?.Cancel();
        var cts = _loading = new CancellationTokenSource();
        Databases.Clear();
        DatabaseLoadError = string.Empty;
        if (Server is not { } server) return;
        IsLoadingDatabases = true;
        try
        {
            var names = await _service.ListDatabasesAsync(server, cts.Token);
            if (cts.IsCancellationRequested) return;
            foreach (var name in names) Databases.Add(name);
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            DatabaseLoadError = "The databases couldn't be listed (" + ex.Message + "). Type the database name instead.";
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (_loading == cts) IsLoadingDatabases = false;
            OnPropertyChanged(nameof(IsNewDatabase));
        }
    }
}
