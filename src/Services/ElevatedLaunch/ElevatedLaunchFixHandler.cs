using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.ElevatedLaunch;

/// <summary>
/// Registers and removes an app's elevated scheduled task, in the elevated worker. Placeholder
/// until the task work is written.
/// </summary>
public sealed class ElevatedLaunchFixHandler : IFixHandler
{
    public FixDomain Domain => FixDomain.ElevatedLaunch;

    public FixResult Run(FixDescriptor descriptor) => throw new NotImplementedException();
}
