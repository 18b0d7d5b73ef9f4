using System.Windows.Input;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// A command that runs an asynchronous action. While it runs the command is disabled, so a second
/// click can't start it again; a failure is shown in a dialog rather than taking the app down.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>The parameterless form, told apart from the other by the lambda's arity, as in <see cref="RelayCommand"/>.</summary>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    /// <summary>Handlers join the shared RequerySuggested source, as RelayCommand's do.</summary>
    public event EventHandler? CanExecuteChanged
    {
        add => UiServices.Requery.RequerySuggested += value;
        remove => UiServices.Requery.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    /// <summary>Runs the action and completes when it has finished; what Execute awaits.</summary>
    public async Task ExecuteAsync(object? parameter)
    {
        if (_isRunning) return;
        _isRunning = true;
        UiServices.Requery.Invalidate();
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            UiServices.Dialogs.Error(ex.Message, "Something went wrong");
        }
        finally
        {
            _isRunning = false;
            UiServices.Requery.Invalidate();
        }
    }
}
