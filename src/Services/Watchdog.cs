namespace AppDashboard.Services;

/// <summary>
/// Restarts the dashboard when its heartbeat stops, from a scheduled task. Placeholder until the
/// watchdog is written.
/// </summary>
public static class Watchdog
{
    /// <summary>The <c>--watchdog</c> mode.</summary>
    public static void Run() => throw new NotImplementedException();
    public static void Install() => throw new NotImplementedException();
    public static void Uninstall() => throw new NotImplementedException();
}
