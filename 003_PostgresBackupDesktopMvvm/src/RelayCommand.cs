/*
 * Wraps delegates as an ICommand, with an optional predicate deciding CanExecute.
 */
using System;
using System.Windows.Input;

namespace PostgresBackup.Desktop.Mvvm;

public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Func<object, bool> _canExecute;

    public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter; a null canExecute stays
    /// null, leaving the command always enabled.
    /// </summary>
    public RelayCommand(Action execute, Func<bool> canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    /// <summary>
    /// Forwards subscriptions to the shared requery source, which decides when bindings re-ask
    /// CanExecute.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => UiServices.Requery.RequerySuggested += value;
        remove => UiServices.Requery.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object parameter) => _execute(parameter);
}
