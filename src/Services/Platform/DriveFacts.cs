using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AppDashboard.Services.Platform;

/// <summary>
/// One drive as the machine reports it.
/// </summary>
/// <param name="Letter">The drive, as a root.</param>
/// <param name="Kind">The drive type.</param>
/// <param name="Ready">Whether the drive is ready.</param>
/// <param name="Unc">The path the drive points at.</param>
public sealed record DriveFact(string Letter, DriveType Kind, bool Ready, string Unc)
{
    /// <summary>
    /// Only drive types reported as Network count; a ready state is not required.
    /// </summary>
    public bool IsNetwork => Kind == DriveType.Network;
    /// <summary>
    /// Removable, optical and RAM drives are neither network nor local.
    /// </summary>
    public bool IsLocal => Kind == DriveType.Fixed;
}

/// <summary>
/// One network adapter with its IPv4 configuration.
/// </summary>
public sealed record AdapterFact(
    string Name,
    bool DhcpEnabled,
    IReadOnlyList<string> IPv4,
    IReadOnlyList<string> Dns,
    string Gateway)
{
    /// <summary>Whether any address is a self-assigned 169.254/16 address.</summary>
    public bool HasApipa => IPv4.Any(a => a.StartsWith("169.254.", StringComparison.Ordinal));

    /// <summary>
    /// Any non-blank gateway string counts as routed; the address is not checked.
    /// </summary>
    public bool IsRouted => !string.IsNullOrWhiteSpace(Gateway);
}

/// <summary>
/// One Windows service as the machine reports it.
/// </summary>
public sealed record ServiceFact(string Name, string DisplayName, string State, string StartMode)
{
    /// <summary>
    /// State is compared without case, so "running" also counts, and a null state never does.
    /// </summary>
    public bool IsRunning => string.Equals(State, "Running", StringComparison.OrdinalIgnoreCase);
}
