/*
 * Base for view models that notifies bound views of property changes, either for the one named
 * property or, through an empty name, for all of them at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AppDashboard.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises no event and returns false, so callers can skip follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
