using System.Diagnostics;
using System.IO;
using AppDashboard.Models;
using AppDashboard.Services.ElevatedLaunch;

namespace AppDashboard.Services;

/// <summary>
/// Launches, finds (by ProcessKey) and stops an app's processes.
/// </summary>
public sealed class ProcessController
{
    /// <summary>How long a force-closed process is given to be gone before it counts as a survivor.</summary>
    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Starts the app: LaunchTarget with its Arguments, in its WorkingDirectory (the target's own
    /// folder when none is set). A NeedsAdmin app is started through its elevated scheduled task.
    /// </summary>
    public LaunchAttempt Launch(ManagedApp app)
    {
        if (app.NeedsAdmin) return ElevatedLaunchTask.Run(app);
        if (string.IsNullOrWhiteSpace(app.LaunchTarget)) return new(false, "No program is set to start");

        try
        {
            var start = new ProcessStartInfo(app.LaunchTarget, app.Arguments ?? "")
            {
                // The way a double-click starts it, so shortcuts and scripts work too.
                UseShellExecute = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(app.WorkingDirectory)
                    ? Path.GetDirectoryName(app.LaunchTarget) ?? ""
                    : app.WorkingDirectory
            };
            // Null when Windows handed the target to a program that was already running; the
            // supervisor watches for the process by name either way.
            using var process = Process.Start(start);
            return new(true, null);
        }
        catch (Exception ex)
        {
            return new(false, $"Could not start {Path.GetFileName(app.LaunchTarget)}: {ex.Message}");
        }
    }

    /// <summary>The ids of the app's running processes (by ProcessKey); empty when there are none.</summary>
    public IReadOnlyList<int> Find(ManagedApp app)
    {
        if (string.IsNullOrWhiteSpace(app.ProcessKey)) return Array.Empty<int>();
        var found = Process.GetProcessesByName(app.ProcessKey);
        var ids = found.Select(p => p.Id).ToList();
        foreach (var p in found) p.Dispose();
        return ids;
    }

    /// <summary>
    /// Stops every process of the app. Graceful asks each to close its window and waits up to
    /// <paramref name="gracefulTimeout"/> for those that were asked; what is left is force-closed
    /// with its child processes (ForceTerminate does that at once). The survivors are read from
    /// the process list afterwards.
    /// </summary>
    public StopOutcome Stop(ManagedApp app, TimeSpan gracefulTimeout)
    {
        if (string.IsNullOrWhiteSpace(app.ProcessKey)) return StopOutcome.NothingRunning;
        var processes = Process.GetProcessesByName(app.ProcessKey);
        if (processes.Length == 0) return StopOutcome.NothingRunning;

        string? failure = null;
        try
        {
            if (app.StopBehavior == StopBehavior.Graceful)
            {
                // A process without a window cannot be asked, so it is not waited for.
                var asked = processes.Where(p => Try(p.CloseMainWindow)).ToList();
                WaitAll(asked, gracefulTimeout);
            }

            foreach (var p in processes)
            {
                try
                {
                    if (!p.HasExited) p.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    // Typically an app running with administrator rights while Concierge is not.
                    failure ??= $"Windows would not let Concierge close process {p.Id} ({ex.Message})";
                }
            }
            WaitAll(processes, KillWait);

            var matched = processes.Select(p => p.Id).ToHashSet();
            var survivors = Find(app).Where(matched.Contains).ToList();
            return new StopOutcome(processes.Length, survivors, survivors.Count == 0 ? null : failure);
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>Waits for the processes to exit, all within one deadline.</summary>
    private static void WaitAll(IEnumerable<Process> processes, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        foreach (var p in processes)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            Try(() => p.WaitForExit(left));
        }
    }

    /// <summary>False instead of a throw (a process that is gone, or that Windows will not let us ask).</summary>
    private static bool Try(Func<bool> call)
    {
        try { return call(); }
        catch { return false; }
    }
}
