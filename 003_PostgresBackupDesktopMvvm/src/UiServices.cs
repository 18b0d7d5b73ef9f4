/*
 * Keeps one process-wide implementation of each UI service in static fields, exposed through
 * properties. Each getter throws the InvalidOperationException built by NotSet while its field is
 * null, so start-up must assign every service a view model will read. Assigning null returns a
 * property to that throwing state.
 */
namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// The UI services the view models use, set by the app at start-up. An unset one throws
/// rather than happening to work.
/// </summary>
public static class UiServices
{
    /// <summary>
    /// All six fields are static and unsynchronised, so every view model shares whatever was last
    /// assigned.
    /// </summary>
    private static IDialogs? _dialogs;
    private static IUiThread? _uiThread;
    private static IWindows? _windows;
    private static ICommandRequery? _requery;
    private static ICollectionViews? _views;
    private static IPlatform? _platform;

    public static IDialogs Dialogs
    {
        get => _dialogs ?? throw NotSet();
        set => _dialogs = value;
    }

    public static IUiThread UiThread
    {
        get => _uiThread ?? throw NotSet();
        set => _uiThread = value;
    }

    public static IWindows Windows
    {
        get => _windows ?? throw NotSet();
        set => _windows = value;
    }

    public static ICommandRequery Requery
    {
        get => _requery ?? throw NotSet();
        set => _requery = value;
    }

    public static ICollectionViews Views
    {
        get => _views ?? throw NotSet();
        set => _views = value;
    }

    public static IPlatform Platform
    {
        get => _platform ?? throw NotSet();
        set => _platform = value;
    }

    /// <summary>
    /// A fresh exception is built per failing read; the getter's throw expression raises it.
    /// </summary>
    private static InvalidOperationException NotSet()
        => new("UiServices has not been initialised; the app must set it at start-up.");
}
