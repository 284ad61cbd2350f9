/*
 * Result of checking an elevated launch task; launching is allowed only when the state is Ok or
 * Unreadable.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AppDashboard.Services.ElevatedLaunch;

public sealed record ElevatedTaskCheck(
    ElevatedTaskState State,
    string? Command = null,
    string? RegisteredTarget = null,
    string? Detail = null)
{
    public bool CanLaunch => State is ElevatedTaskState.Ok or ElevatedTaskState.Unreadable;
}
