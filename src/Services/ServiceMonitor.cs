namespace AppDashboard.Services;

/// <summary>
/// Reads the Windows services the apps depend on. Placeholder until the service reads are written.
/// </summary>
public sealed class ServiceMonitor
{
    /// <summary>Every installed service as (display name, service name).</summary>
    public IReadOnlyList<(string DisplayName, string Name)> ListServices() => throw new NotImplementedException();
}
