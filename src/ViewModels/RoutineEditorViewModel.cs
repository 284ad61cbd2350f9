using System.Collections.ObjectModel;
using System.Globalization;
using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>
/// Edits one maintenance routine. The routine passed in is never changed: Save builds a new one
/// with the same Id in <see cref="Result"/>, and Cancel leaves Result null.
/// </summary>
public sealed class RoutineEditorViewModel : ObservableObject
{
    /// <summary>The four action types with the words the dialog shows for them.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ActionTypes { get; } = new KeyValuePair<string, string>[]
    {
        new(RoutineActionType.RestartComputer, "Restart the computer"),
        new(RoutineActionType.ShutdownComputer, "Shut down the computer"),
        new(RoutineActionType.RestartService, "Restart a service"),
        new(RoutineActionType.ClearPrintQueue, "Clear the print queue"),
    };

    /// <summary>Day keys as the scheduler reads them, Monday first.</summary>
    internal static readonly string[] DayKeys = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };

    /// <summary>"MON" becomes "Mon".</summary>
    internal static string DayLabel(string key) => key[0] + key[1..].ToLowerInvariant();

    private readonly string _id;
    private string _name, _time, _error = "";
    private bool _enabled;

    public RoutineEditorViewModel(Routine routine, IReadOnlyList<string> services, bool isNew)
    {
        _id = routine.Id;
        _name = routine.Name;
        _enabled = routine.Enabled;
        _time = routine.Time ?? "";
        Services = services;
        Title = isNew ? "New routine" : "Edit routine";
        // Stored days are compared trimmed and without case, as the scheduler reads them.
        Days = DayKeys.Select(k => new RoutineDayOption(k,
            routine.Days.Any(d => string.Equals((d ?? "").Trim(), k, StringComparison.OrdinalIgnoreCase)))).ToList();
        foreach (var a in routine.Actions) Actions.Add(new RoutineActionRowViewModel(a.Type, a.ServiceName));

        AddActionCommand = new RelayCommand(() => Actions.Add(new RoutineActionRowViewModel(RoutineActionType.RestartComputer, null)));
        RemoveActionCommand = new RelayCommand(p => { if (p is RoutineActionRowViewModel row) Actions.Remove(row); });
        MoveUpCommand = new RelayCommand(p => Move(p, -1));
        MoveDownCommand = new RelayCommand(p => Move(p, 1));
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    public event Action<bool>? RequestClose;

    /// <summary>The saved routine; null until Save.</summary>
    public Routine? Result { get; private set; }

    public string Title { get; }
    public IReadOnlyList<string> Services { get; }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    /// <summary>Time of day as typed, "H:M" on a 24-hour clock.</summary>
    public string Time { get => _time; set => SetProperty(ref _time, value); }
    /// <summary>The seven days, Monday first; none ticked means every day.</summary>
    public IReadOnlyList<RoutineDayOption> Days { get; }
    /// <summary>The actions in the order the routine runs them.</summary>
    public ObservableCollection<RoutineActionRowViewModel> Actions { get; } = new();
    /// <summary>Why Save refused; empty when there is nothing to say.</summary>
    public string Error { get => _error; private set => SetProperty(ref _error, value); }

    public RelayCommand AddActionCommand { get; }
    public RelayCommand RemoveActionCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private void Move(object? p, int by)
    {
        if (p is not RoutineActionRowViewModel row) return;
        int from = Actions.IndexOf(row), to = from + by;
        if (from >= 0 && to >= 0 && to < Actions.Count) Actions.Move(from, to);
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Give the routine a name."; return; }
        if (!TryParseTime(Time, out var h, out var m)) { Error = "Type the time as hours:minutes on a 24-hour clock, for example 2:00 or 23:30."; return; }
        if (Actions.Count == 0) { Error = "Add at least one action."; return; }

        // A service name is kept only on RestartService, the one action that uses it.
        Result = new Routine
        {
            Id = _id,
            Name = Name.Trim(),
            Enabled = Enabled,
            Time = $"{h}:{m:D2}",
            Days = Days.Where(d => d.Selected).Select(d => d.Key).ToList(),
            Actions = Actions.Select(a => new RoutineAction
            {
                Type = a.Type,
                ServiceName = a.IsRestartService ? a.ServiceName?.Trim() : null,
            }).ToList(),
        };
        RequestClose?.Invoke(true);
    }

    /// <summary>Digits only on each side of one colon, hours 0–23 and minutes 0–59.</summary>
    private static bool TryParseTime(string? text, out int h, out int m)
    {
        var parts = (text ?? "").Trim().Split(':');
        h = m = 0;
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)
            && h <= 23 && m <= 59;
    }
}

/// <summary>One day of the week in the routine editor.</summary>
public sealed class RoutineDayOption
{
    public RoutineDayOption(string key, bool selected)
    {
        Key = key;
        Selected = selected;
    }

    public string Key { get; }
    public string Label => RoutineEditorViewModel.DayLabel(Key);
    public bool Selected { get; set; }
}

/// <summary>One action of the routine being edited.</summary>
public sealed class RoutineActionRowViewModel : ObservableObject
{
    private string _type;
    private string? _serviceName;

    public RoutineActionRowViewModel(string type, string? serviceName)
    {
        _type = type;
        _serviceName = serviceName;
    }

    /// <summary>One of the <see cref="RoutineActionType"/> values.</summary>
    public string Type
    {
        get => _type;
        set { if (SetProperty(ref _type, value)) OnPropertyChanged(nameof(IsRestartService)); }
    }

    public string? ServiceName { get => _serviceName; set => SetProperty(ref _serviceName, value); }

    /// <summary>Only a RestartService action shows the service choice.</summary>
    public bool IsRestartService => Type == RoutineActionType.RestartService;
}
