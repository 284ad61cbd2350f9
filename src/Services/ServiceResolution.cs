namespace AppDashboard.Services;

/// <summary>
/// The chain of evidence behind a card's LIVE status, so the UI can say why it believes what it
/// does instead of hiding the reasoning.
/// </summary>
public sealed record ServiceResolution(
    string? Configured,       // what the user named in ServiceName
    string? ServiceName,      // what we actually resolved (null = not installed)
    string? DisplayName,
    bool IsStandIn)           // true when the name was wrong and we recovered the service anyway
{
    /// <summary>
    /// Installed means a service was resolved, even one recovered under a wrong configured name; a
    /// null ServiceName is the only signal that no matching Windows service exists.
    /// </summary>
    public bool IsInstalled => ServiceName is not null;

    /// <summary>
    /// True when the engine's own ServiceName points somewhere other than the resolved service.
    /// Defaults to false.
    /// </summary>
    public bool EngineLooksRemote { get; init; }
}
