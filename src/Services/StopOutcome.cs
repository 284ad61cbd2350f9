using System;
using System.Collections.Generic;

namespace AppDashboard.Services;

/// <summary>
/// The verdict of one end-to-end stop: how many processes matched, which of
/// them survived, and why the stop failed, if it did.
///
/// `Survivors` is taken AFTER the kills, so it is evidence rather than
/// bookkeeping. An empty list means a stopped stack. A non-empty list holds
/// processes that were targeted and are still alive, and
/// <see cref="Failure"/> says how.
/// </summary>
public sealed record StopOutcome(
    int Matched,
    IReadOnlyList<int> Survivors,
    string? Failure)
{
    /// <summary>The stack is not running: nothing matched at all.</summary>
    public static readonly StopOutcome NothingRunning = new(0, Array.Empty<int>(), null);

    /// <summary>Driven end to end and verified: no survivors.</summary>
    public bool Stopped => Survivors.Count == 0;

    /// <summary>
    /// The operator-facing line. Never claims "stopped" while a PID survives.
    /// </summary>
    public string Describe()
    {
        // Joins to an empty string when there are no survivors.
        var pids = string.Join(", ", Survivors);
        // A recorded failure takes priority over the PID list.
        if (Failure != null)
            return "Stop failed: " + Failure;
        return Stopped ? "Stopped" : "Stop failed: PID " + pids + " is still running";
    }
}
