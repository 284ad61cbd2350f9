using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>One maintenance routine in the settings dialog.</summary>
public sealed class RoutineRowViewModel : ObservableObject
{
    public RoutineRowViewModel(Routine model) => Model = model;

    public Routine Model { get; private set; }

    public string Name => Model.Name;

    /// <summary>
    /// One line of when and what, for example "At 2:00 on Mon, Thu: Restart a service (Spooler)".
    /// No days means every day.
    /// </summary>
    public string Summary
    {
        get
        {
            var days = RoutineEditorViewModel.DayKeys
                .Where(k => Model.Days.Any(d => string.Equals((d ?? "").Trim(), k, StringComparison.OrdinalIgnoreCase)))
                .Select(RoutineEditorViewModel.DayLabel).ToList();
            var actions = Model.Actions.Select(a =>
            {
                var label = RoutineEditorViewModel.ActionTypes.FirstOrDefault(t => t.Key == a.Type).Value ?? a.Type;
                return a.Type == RoutineActionType.RestartService ? $"{label} ({a.ServiceName})" : label;
            }).ToList();
            return $"At {Model.Time} {(days.Count == 0 ? "every day" : "on " + string.Join(", ", days))}: " +
                   (actions.Count == 0 ? "no actions" : string.Join(", ", actions));
        }
    }

    /// <summary>Takes the edited routine in place of the old one and refreshes the row.</summary>
    public void Update(Routine model)
    {
        Model = model;
        RaiseAll();
    }
}
