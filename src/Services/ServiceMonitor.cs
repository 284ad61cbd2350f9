namespace AppDashboard.Services;

/// <summary>
/// Reads the Windows services the apps depend on. Placeholder until the service reads are written.
/// </summary>
public sealed class ServiceMonitor
{
    /// <summary>Every installed service as (display name, service name).</summary>
    public IReadOnlyList<(string DisplayName, string Name)> ListServices() => throw new NotImplementedException();

    /// <summary>The installed service a configured name stands for (see <see cref="ServiceResolution"/>).</summary>
    public ServiceResolution Resolve(string? configured) => throw new NotImplementedException();

    /// <summary>The service's state; null when it is not installed (or Windows will not say).</summary>
    public System.ServiceProcess.ServiceControllerStatus? StatusOf(string serviceName) => throw new NotImplementedException();
}
