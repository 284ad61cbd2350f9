using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>One maintenance routine in the settings dialog.</summary>
public sealed class RoutineRowViewModel : ObservableObject
{
    public RoutineRowViewModel(Routine model) => Model = model;

    public Routine Model { get; private set; }

    /// <summary>Takes the edited routine in place of the old one and refreshes the row.</summary>
    public void Update(Routine model)
    {
        Model = model;
        RaiseAll();
    }
}
