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

/// <summary>
/// A scheduled set of actions. RoutineScheduler turns each enabled routine with actions into one
/// Windows scheduled task.
/// </summary>
public sealed class Routine
{
    /// <summary>
    /// Eight hex characters, like ManagedApp's. The task name is built from it.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("n")[..8];
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public List<RoutineAction> Actions { get; set; } = new();

    /// <summary>
    /// Time of day as "H:M"; the scheduler runs anything else at 2:00.
    /// </summary>
    public string? Time { get; set; } = "2:00";

    /// <summary>
    /// "MON".."SUN". Empty means every day.
    /// </summary>
    public List<string> Days { get; set; } = new();

    /// <summary>
    /// True when any action needs administrator rights. Computed, never serialized.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAdmin => Actions.Any(a => a.NeedsAdmin);
}
