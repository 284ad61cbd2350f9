using System.Diagnostics;
using AppDashboard.Services.ElevatedLaunch;

namespace AppDashboard.Services;

/// <summary>
/// Restarts the dashboard when its heartbeat stops. A scheduled task for the signed-in user runs
/// this program with <c>--watchdog</c> every few minutes; that run judges the heartbeat, starts the
/// dashboard again if it is dead, and exits.
/// </summary>
public static class Watchdog
{
    /// <summary>Six missed beats (a minute) before the heartbeat counts as stale.</summary>
    internal static readonly TimeSpan StaleAfter = Heartbeat.Interval * 6;

    private const int EveryMinutes = 5;

    /// <summary>
    /// The <c>--watchdog</c> mode. Starts the dashboard only when its heartbeat is stale, no update is
    /// still applying and no dashboard process in this session is answering. Never throws.
    /// </summary>
    public static void Run()
    {
        try
        {
            if (!NeedsRestart(Heartbeat.Path, DateTime.UtcNow) || UpdateLock.IsActive() || DashboardAnswering())
                return;

            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            Logger.Warn("The dashboard's heartbeat stopped and no dashboard is answering; starting it again.", "Watchdog");
            Process.Start(exe)?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Warn("The watchdog could not restart the dashboard: " + ex.Message, "Watchdog");
        }
    }

    /// <summary>
    /// True when the heartbeat at <paramref name="heartbeatPath"/> is older than <see cref="StaleAfter"/>
    /// at <paramref name="utcNow"/>. No heartbeat is no opinion, so it never asks for a restart.
    /// </summary>
    internal static bool NeedsRestart(string heartbeatPath, DateTime utcNow)
    {
        var last = Heartbeat.LastBeatUtc(heartbeatPath);
        return last is not null && utcNow - last.Value > StaleAfter;
    }

    /// <summary>
    /// Another process of this program in this session that answers. This watchdog run is one of the
    /// same name, so it is left out; one that cannot be asked counts as answering.
    /// </summary>
    private static bool DashboardAnswering()
    {
        using var me = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(me.ProcessName))
        {
            using (p)
            {
                try
                {
                    if (p.Id != me.Id && p.SessionId == me.SessionId && p.Responding) return true;
                }
                catch
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Creates (or replaces) the scheduled task. A failure is logged.</summary>
    public static void Install()
    {
        var exe = Environment.ProcessPath;
        var error = string.IsNullOrEmpty(exe)
            ? "the program's path is unknown"
            : Schtasks("/Create", "/TN", AppPaths.WatchdogTaskName, "/TR", "\"" + exe + "\" --watchdog",
                "/SC", "MINUTE", "/MO", EveryMinutes.ToString(), "/F");
        if (error is not null)
            Logger.Warn("Could not set up the watchdog: " + error, "Watchdog");
    }

    /// <summary>Deletes the scheduled task if there is one. A failure is logged.</summary>
    public static void Uninstall()
    {
        if (Schtasks("/Query", "/TN", AppPaths.WatchdogTaskName) is not null) return;
        var error = Schtasks("/Delete", "/TN", AppPaths.WatchdogTaskName, "/F");
        if (error is null)
            Logger.Info("Removed the watchdog task.", "Watchdog");
        else
            Logger.Warn("Could not remove the watchdog task: " + error, "Watchdog");
    }

    /// <summary>Null when schtasks exited 0, otherwise what it said. Never throws.</summary>
    private static string? Schtasks(params string[] args)
    {
        var (exitCode, _, said) = ElevatedLaunchTask.Schtasks(args);
        return exitCode == 0 ? null : said;
    }
}
