using AppDashboard.Services.ElevatedLaunch;
using AppDashboard.Services.Printers;

namespace AppDashboard.Services.Troubleshooting;

/// <summary>
/// The one place a fix domain is mapped to its handler for the runner's dispatch.
/// A domain without a handler returns null.
/// </summary>
public static class FixHandlers
{
    /// <summary>
    /// ToDictionary throws if two handlers report the same domain, so each domain has at most one
    /// handler.
    /// </summary>
    private static readonly IReadOnlyDictionary<FixDomain, IFixHandler> Map =
        new IFixHandler[]
        {
            // the only fixes that apply themselves. Every other domain stays null and
            // the runner says "no automatic fix" instead of inventing one
            new PrinterFixHandler(),
            new ElevatedLaunchFixHandler(),
        }.ToDictionary(h => h.Domain);

    public static IFixHandler? For(FixDomain domain) => Map.TryGetValue(domain, out var h) ? h : null;
}
