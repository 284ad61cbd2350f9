using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>
/// The Health tile's <see cref="RollupState"/> with its title and sub-line text.
/// </summary>
public sealed record HealthSummary(RollupState State, string Title, string Sub)
{
    /// <summary>
    /// Works out the Health tile from every app's status and the maintenance flag.
    /// <list type="bullet">
    ///   <item>Empty configuration is its own guidance line; maintenance overrides every per-app
    ///   verdict. Otherwise the rollup is <see cref="RollupState.Failed"/> if any app is
    ///   Failed; <see cref="RollupState.Attention"/> if fewer apps are Running than exist; else
    ///   <see cref="RollupState.Healthy"/>.</item>
    /// </list>
    /// </summary>
    public static HealthSummary Of(IReadOnlyCollection<AppStatus> apps, bool maintenance)
    {
        var total = apps.Count;
        // Counts each status by a fresh scan; with a handful of apps that is cheap and keeps every
        // tally in one place.
        int Count(AppStatus s) => apps.Count(a => a == s);
        var running = Count(AppStatus.Running);
        var failed = Count(AppStatus.Failed);
        var stopped = Count(AppStatus.Stopped);
        var attending = $"Attending {total} {(total == 1 ? "app" : "apps")} · checked just now";

        // Checked before maintenance, so an empty configuration shows setup guidance even while
        // paused.
        if (total == 0)
        {
            return new(RollupState.Idle, "No apps configured yet",
                "Click  ＋ Add app  to start monitoring an application.");
        }

        // During maintenance only stopped apps are counted; failed or running apps do not change
        // the line.
        if (maintenance)
        {
            return new(RollupState.Paused, "Maintenance Mode",
                $"Supervision paused · {stopped} {(stopped == 1 ? "app" : "apps")} intentionally stopped");
        }

        var notRunning = new List<string>();
        void Annot(int n, string word)
        {
            if (n > 0)
            {
                notRunning.Add($"{n} {word}");
            }
        }
        // The order of these calls fixes the order of the sub-line, e.g. 1 retrying · 2 stopped.
        Annot(Count(AppStatus.Backoff), "retrying");
        Annot(Count(AppStatus.Starting), "starting");
        Annot(Count(AppStatus.Waiting), "waiting");
        Annot(Count(AppStatus.Stopping), "stopping");
        Annot(stopped, "stopped");

        if (failed > 0)
        {
            // With 1 failed, 3 running and 1 stopped this reads "1 app needs attention" over "3
            // running · 1 failed · 1 stopped".
            return new(RollupState.Failed, failed != 1 ? $"{failed} apps need attention" : "1 app needs attention",
                string.Join(" · ", new[] { $"{running} running", $"{failed} failed" }.Concat(notRunning)));
        }

        // Any status other than Running, Failed or the annotated ones still lowers the running
        // count, but adds no part to the sub-line.
        if (running < total)
        {
            return new(RollupState.Attention, $"{running} of {total} running",
                string.Join(" · ", notRunning.Append("checked just now")));
        }

        return new(RollupState.Healthy, "All apps running", attending);
    }
}
