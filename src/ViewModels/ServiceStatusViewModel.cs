using AppDashboard.Services;

namespace AppDashboard.ViewModels;

/// <summary>
/// One row of the dashboard's services section. Placeholder until the row is written.
/// </summary>
public sealed class ServiceStatusViewModel : ObservableObject
{
    public ServiceStatusViewModel(string name, int usedByCount, ServiceMonitor monitor) =>
        throw new NotImplementedException();

    public void Refresh() => throw new NotImplementedException();
    public void RaiseTheme() => throw new NotImplementedException();
}
