using System.Collections.Generic;

namespace AppDashboard.Services.WebPortal;

/// <summary>One row of the portal table — pre-formatted display strings, so the
/// front-end is a dumb renderer.</summary>
public sealed record PortalAppDto(
    string Id, string Name, string Exe,
    string Status, string StatusLabel, string Color,
    string Note, string Meta, IReadOnlyList<string> Chips,
    bool CanStart, bool CanStop, bool CanRestart);

/// <summary>Everything the portal API returns for a state read.</summary>
public sealed record PortalStateDto(
    string Machine, string Version, bool Maintenance,
    string RollupTitle, string RollupSub, string RollupColor,
    IReadOnlyList<PortalAppDto> Apps);
