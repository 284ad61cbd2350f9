using System.Windows.Input;

namespace AppDashboard.ViewModels;

/// <summary>
/// A command that runs a delegate. Whether it can run is asked again whenever WPF requeries
/// (<see cref="CommandManager.InvalidateRequerySuggested"/>), so buttons follow the view model.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// Without <paramref name="canExecute"/> the command can always run.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = _ => execute();
        _canExecute = canExecute;
    }

    /// <summary>
    /// Receives the CommandParameter, for example the row a button sits on.
    /// </summary>
    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
