using System.Collections.Generic;
using System.Linq;

namespace AppDashboard.Services.Platform;

/// <summary>
/// Working out which Windows service a database engine is served by, from service names alone.
///
/// Pure -- no WMI, no registry, no filesystem -- so it can be tested directly and reused by the checks.
/// </summary>
public static class DatabaseEngineNames
{
    /// <summary>Case-insensitive "does this value contain this fragment"; false for a null value.</summary>
    internal static bool ContainsFragment(string value, string fragment)
        => value != null && value.Contains(fragment, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Fragments a database engine's service name or display name carries.</summary>
    private static readonly string[] EngineFragments = { "psql", "pervasive", "actian", "btrieve" };

    /// <summary>
    /// Does <paramref name="serviceName"/> or its display name read as an engine service?
    /// </summary>
    public static bool LooksLikeEngine(string serviceName, string displayName)
        => EngineFragments.Any(fragment => ContainsFragment(serviceName, fragment) || ContainsFragment(displayName, fragment));

    /// <summary>
    /// The one engine service to suggest instead of <paramref name="configured"/>,
    /// or nothing if there isn't exactly one.
    ///
    /// Deliberately silent when there are <b>several</b>: picking one would be a guess.
    /// </summary>
    public static (string Name, string Display)? PickSubstitute(
        string? configured,
        IReadOnlyList<(string ServiceName, string DisplayName)> installed)
    {
        // A blank configured name gives no engine to replace, so nothing is suggested.
        if (string.IsNullOrWhiteSpace(configured)) return null;
        // The configured name is tested as both name and display name; one that carries no engine
        // fragment is left alone.
        if (!LooksLikeEngine(configured, configured)) return null;
        // A service counts only when it carries an engine fragment and also says "engine"; running
        // state is not checked here.
        var engineServices = installed
            .Where(s => LooksLikeEngine(s.ServiceName, s.DisplayName))
            .Where(MentionsEngine)
            .ToList();
        // Zero or several matches both yield null, so two engine services never produce a
        // suggestion.
        return engineServices.Count == 1 ? engineServices[0] : null;
    }

    /// <summary>
    /// There is <b>no</b> engine service here at all -- which is what a workstation looks like when
    /// the engine is installed on a server.
    /// </summary>
    public static bool NoEngineServiceHere(IReadOnlyList<(string ServiceName, string DisplayName)> installed)
        => !installed.Any(s => LooksLikeEngine(s.ServiceName, s.DisplayName) && MentionsEngine(s));

    /// <summary>
    /// Whether the configured engine is most likely served from another machine: the configured name reads
    /// as an engine, the machine is a workstation, and no engine service is installed here.
    /// </summary>
    public static bool LooksLikeTheEngineRunsElsewhere(
        string? configured,
        IReadOnlyList<(string ServiceName, string DisplayName)>? installed,
        CrxRoleGuess? role)
        => !string.IsNullOrWhiteSpace(configured)
           && installed is not null
           && role == CrxRoleGuess.Workstation
           && LooksLikeEngine(configured, configured)
           && NoEngineServiceHere(installed);

    /// <summary>Whether the service name or display name mentions an engine.</summary>
    private static bool MentionsEngine((string ServiceName, string DisplayName) s)
        => s.ServiceName.Contains("engine", System.StringComparison.OrdinalIgnoreCase)
           || s.DisplayName.Contains("engine", System.StringComparison.OrdinalIgnoreCase);
}
