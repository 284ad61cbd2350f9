using System.ServiceProcess;
using AppDashboard.Services.Platform;

namespace AppDashboard.Services;

/// <summary>
/// Reads the Windows services the apps depend on. Where Windows will not answer, a service reads
/// as not installed.
/// </summary>
public sealed class ServiceMonitor
{
    /// <summary>Every installed service as (display name, service name).</summary>
    public IReadOnlyList<(string DisplayName, string Name)> ListServices() =>
        TryList() ?? Array.Empty<(string DisplayName, string Name)>();

    /// <summary>The installed service a configured name stands for (see <see cref="ServiceResolution"/>).</summary>
    public ServiceResolution Resolve(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured)) return new(configured, null, null, false);

        var listed = TryList();
        // The configured name may be the service name or the name Windows shows for it.
        foreach (var s in listed ?? Array.Empty<(string DisplayName, string Name)>())
        {
            if (string.Equals(s.Name, configured, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.DisplayName, configured, StringComparison.OrdinalIgnoreCase))
                return new(configured, s.Name, s.DisplayName, false);
        }

        var installed = listed?.Select(s => (s.Name, s.DisplayName)).ToList();
        // A wrongly named database engine is recovered when exactly one engine is installed.
        if (installed is not null && DatabaseEngineNames.PickSubstitute(configured, installed) is { } standIn)
            return new(configured, standIn.Name, standIn.Display, true);

        return new(configured, null, null, false)
        {
            // Only asked when Windows listed the services; an unread list proves nothing.
            EngineLooksRemote = installed is not null
                && DatabaseEngineNames.LooksLikeTheEngineRunsElsewhere(configured, installed, MachineFacts.TryGetTrustedRole())
        };
    }

    /// <summary>The service's state; null when it is not installed (or Windows will not say).</summary>
    public ServiceControllerStatus? StatusOf(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName)) return null;
        try
        {
            using var sc = new ServiceController(serviceName);
            return sc.Status;
        }
        catch
        {
            // Not installed, no rights to ask, or no service manager at all.
            return null;
        }
    }

    /// <summary>The installed services, sorted by display name; null when Windows will not list them.</summary>
    private static IReadOnlyList<(string DisplayName, string Name)>? TryList()
    {
        try
        {
            var list = new List<(string DisplayName, string Name)>();
            foreach (var sc in ServiceController.GetServices())
            {
                using (sc) list.Add((sc.DisplayName, sc.ServiceName));
            }
            return list.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return null;
        }
    }
}
