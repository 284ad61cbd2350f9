using AppDashboard.Models;
using AppDashboard.Services.Alerts;

namespace AppDashboard.Services;

/// <summary>
/// Keeps every managed app in its desired state. Placeholder until the supervision loop is written.
/// </summary>
public sealed class Supervisor : IDisposable
{
    public Supervisor(List<AppRuntime> runtimes, ProcessController processes, ServiceMonitor services,
        GlobalSettings settings) => throw new NotImplementedException();

    public event Action? StateChanged;
    public event Action<AlertInfo>? Alerted;

    public bool Maintenance => throw new NotImplementedException();

    public void Start() => throw new NotImplementedException();
    public void EnterMaintenance() => throw new NotImplementedException();
    public void ExitMaintenance() => throw new NotImplementedException();
    public void RequestStart(AppRuntime rt) => throw new NotImplementedException();
    public void RequestStop(AppRuntime rt) => throw new NotImplementedException();
    public void RequestRestart(AppRuntime rt) => throw new NotImplementedException();
    public void StopDetached(AppRuntime rt) => throw new NotImplementedException();
    public void UpdatePollInterval() => throw new NotImplementedException();

    /// <summary>Safe to call from a worker thread.</summary>
    public void Announce(AlertInfo alert) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
