using System.Text.Json.Serialization;

namespace AppDashboard.Models;

/// <summary>
/// Action types are plain strings, so a Type outside these constants still deserializes.
/// </summary>
public static class RoutineActionType
{
    public const string RestartComputer = "RestartComputer";
    public const string ShutdownComputer = "ShutdownComputer";
    public const string RestartService = "RestartService";
    public const string ClearPrintQueue = "ClearPrintQueue";
}

public sealed class RoutineAction
{
    public string Type { get; set; } = RoutineActionType.RestartComputer;
    public string? ServiceName { get; set; }

    /// <summary>
    /// Computed from Type and never serialized. Only RestartService and ClearPrintQueue report
    /// true, and any other Type gives false.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAdmin => Type is RoutineActionType.RestartService or RoutineActionType.ClearPrintQueue;
}
