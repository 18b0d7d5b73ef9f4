/*
 * Supplies the shared property-change notification for view-models, plus the interfaces through
 * which they create filtered collection views without referencing the UI framework.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Base for view-models: property change notification.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // The static Equals treats two nulls as equal and compares boxed values by value; a false
        // result lets callers skip dependent notifications, as UpdateViewModel.State does.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

public interface IFilteredView : IEnumerable
{
    object View { get; }
    bool IsEmpty { get; }
    void Refresh();
}

public interface ICollectionViews
{
    IFilteredView CreateFilteredView(IEnumerable source, Predicate<object> filter);
}
