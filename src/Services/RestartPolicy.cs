using AppDashboard.Models;

namespace AppDashboard.Services;

/// <summary>
/// One per app: backoff delays and the crash-loop limit. Placeholder until the rules are written.
/// </summary>
public sealed class RestartPolicy
{
    public RestartPolicy(GlobalSettings settings) => throw new NotImplementedException();
}
