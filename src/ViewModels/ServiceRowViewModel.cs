namespace AppDashboard.ViewModels;

/// <summary>One monitored service name in the settings dialog.</summary>
public sealed class ServiceRowViewModel : ObservableObject
{
    private string? _name;

    public ServiceRowViewModel(string name) => _name = name;

    public string? Name { get => _name; set => SetProperty(ref _name, value); }
}
