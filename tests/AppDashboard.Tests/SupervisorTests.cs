/*
 * Runs a real Supervisor over renamed copies of the sleep and true programs to check launching,
 * restart after a crash with backoff, adopting an already running copy, holding an app on a
 * missing service, crash-loop failure, maintenance and the per-cycle StateChanged event; the last
 * test checks RestartPolicy's delays and window directly. Each test polls AppRuntime with Until
 * and kills every process of its copy in finally.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Alerts;

namespace AppDashboard.Tests;

public class SupervisorTests
{
    /// <summary>A copy of a program from PATH under a unique name, so ProcessKey matches only this test's processes.</summary>
    private static string CopyOf(string program)
    {
        // First throws when no PATH directory holds the program, so the test fails before anything
        // starts.
        var source = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, program)).First(File.Exists);
        var target = Path.Combine(Path.GetTempPath(), "cc" + program + Guid.NewGuid().ToString("N")[..8]);
        File.Copy(source, target);
        return target;
    }

    private static int[] Pids(string target)
    {
        var found = Process.GetProcessesByName(Path.GetFileName(target));
        // Each Process is disposed once its Id is read, since the lookup hands back handles the
        // caller owns.
        var ids = found.Select(p => p.Id).ToArray();
        foreach (var p in found) p.Dispose();
        return ids;
    }

    private static void KillAll(string target)
    {
        foreach (var p in Process.GetProcessesByName(Path.GetFileName(target)))
        {
            // Kill can throw once a process has already exited; that is ignored so the copy is
            // still deleted.
            try { p.Kill(); } catch { }
            p.Dispose();
        }
        File.Delete(target);
    }

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Fails with timed out once the deadline passes, checking every 50 ms.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// One-second polling, backoff and graceful stop, with no launch stagger, keep each test to a
    /// few seconds.
    /// </summary>
    private static GlobalSettings Fast() => new()
    {
        PollIntervalSeconds = 1, LaunchStaggerSeconds = 0, BackoffBaseSeconds = 1, GracefulStopTimeoutSeconds = 1
    };

    private static Supervisor Watch(GlobalSettings s, ConcurrentQueue<AlertInfo> alerts, params AppRuntime[] apps)
    {
        var sup = new Supervisor(apps.ToList(), new ProcessController(), new ServiceMonitor(), s);
        // Alerted is hooked before Start so alerts from the first cycle are caught.
        sup.Alerted += alerts.Enqueue;
        sup.Start();
        return sup;
    }

    [Fact]
    public async Task Launches_an_app_restarts_it_after_a_crash_and_stops_it()
    {
        var target = CopyOf("sleep");
        try
        {
            var s = Fast();
            // Argument 30 keeps the sleep copy alive well past the test's waits.
            var rt = new AppRuntime(new ManagedApp { Name = "Till", LaunchTarget = target, Arguments = "30", AutoRestart = true }, s);
            var alerts = new ConcurrentQueue<AlertInfo>();
            using var sup = Watch(s, alerts, rt);

            await Until(() => rt.Status == AppStatus.Running);
            var first = Assert.Single(Pids(target));
            Assert.Equal(first, rt.Pid);
            Assert.False(rt.Adopted);

            // Killing the process outside the Supervisor acts as the crash: a one-second Backoff,
            // then a new pid and a Till stopped warning.
            using (var p = Process.GetProcessById(first)) p.Kill();
            await Until(() => rt.Status == AppStatus.Backoff);
            Assert.Contains("Trying again in 1 second", rt.Note);
            await Until(() => rt.Status == AppStatus.Running && rt.Pid != first);
            Assert.Equal(new[] { rt.Pid!.Value }, Pids(target));
            Assert.Contains(alerts, a => a.Level == AlertLevel.Warning && a.Title == "Till stopped");

            // After RequestStop the app is expected to stay Stopped past a poll cycle with no
            // relaunch; stopping it again reports Stopped.
            sup.RequestStop(rt);
            await Until(() => rt.Status == AppStatus.Stopped);
            Assert.Empty(Pids(target));
            Assert.Null(rt.StopFailure);
            await Task.Delay(1500);
            Assert.Equal(AppStatus.Stopped, rt.Status);
            Assert.Empty(Pids(target));
            Assert.Equal("Stopped", new ProcessController().Stop(rt.Model, TimeSpan.Zero).Describe());
        }
        finally { KillAll(target); }
    }

    [Fact]
    public async Task Adopts_a_running_copy_and_holds_an_app_on_a_missing_service()
    {
        var target = CopyOf("sleep");
        try
        {
            // Started before the Supervisor, this copy is expected to be adopted rather than
            // launched a second time.
            using var already = Process.Start(target, "30");
            var s = Fast();
            var adopted = new AppRuntime(new ManagedApp { Name = "Till", LaunchTarget = target, Arguments = "30" }, s);
            // The unique WatchProcessName matches no running process, and the dependency names a
            // service that is not installed.
            var gatedApp = new ManagedApp { Name = "Labels", LaunchTarget = target, WatchProcessName = "ccgated" + Guid.NewGuid().ToString("N")[..6] };
            gatedApp.Dependencies.Add(new ServiceDependency { ServiceName = "ccMissingEngine", DelaySeconds = 0 });
            var gated = new AppRuntime(gatedApp, s);
            var sup = Watch(s, new ConcurrentQueue<AlertInfo>(), adopted, gated);

            await Until(() => adopted.Status == AppStatus.Running && gated.Status == AppStatus.Waiting);
            await Task.Delay(1500);
            Assert.True(adopted.Adopted);
            Assert.Equal(already.Id, adopted.Pid);
            Assert.Equal(AppStatus.Waiting, gated.Status);
            Assert.Equal("Waiting for ccMissingEngine: it is not installed on this PC", gated.Note);
            Assert.Equal(new[] { already.Id }, Pids(target));

            // Disposing the Supervisor is expected to leave the adopted process running.
            sup.Dispose();
            Assert.False(already.HasExited);
        }
        finally { KillAll(target); }
    }

    [Fact]
    public async Task An_app_that_exits_at_once_fails_after_the_crash_loop_limit_or_stops_without_auto_restart()
    {
        var looping = CopyOf("true");
        var once = CopyOf("true");
        try
        {
            var s = Fast();
            // With one retry allowed, the looping app fails on its second failure and Desired
            // turns false; the app without AutoRestart just stops after its first.
            s.LaunchTimeoutSeconds = 1;
            s.CrashLoopMaxRetries = 1;
            var loop = new AppRuntime(new ManagedApp { Name = "Loop", LaunchTarget = looping, AutoRestart = true }, s);
            var plain = new AppRuntime(new ManagedApp { Name = "Plain", LaunchTarget = once }, s);
            var alerts = new ConcurrentQueue<AlertInfo>();
            using var sup = Watch(s, alerts, loop, plain);

            await Until(() => loop.Status == AppStatus.Failed && plain.Status == AppStatus.Stopped, 15);
            Assert.False(loop.Desired);
            Assert.Contains("failed 2 times", loop.Note);
            Assert.Contains(alerts, a => a.Level == AlertLevel.Critical && a.Title == "Loop keeps failing");
            Assert.False(plain.Desired);
            Assert.Equal("It did not start within 1 second", plain.Note);
            Assert.Contains(alerts, a => a.Level == AlertLevel.Warning && a.Title == "Plain stopped");

            // RequestRestart sets Desired again and starts the failed app over.
            sup.RequestRestart(loop);
            await Until(() => loop.Status == AppStatus.Starting);
            Assert.True(loop.Desired);
        }
        finally
        {
            KillAll(looping);
            KillAll(once);
        }
    }

    [Fact]
    public async Task Maintenance_stops_the_app_and_its_end_starts_it_again()
    {
        var target = CopyOf("sleep");
        try
        {
            var s = Fast();
            var rt = new AppRuntime(new ManagedApp
            {
                Name = "Till", LaunchTarget = target, Arguments = "30", StopBehavior = StopBehavior.ForceTerminate
            }, s);
            using var sup = Watch(s, new ConcurrentQueue<AlertInfo>(), rt);
            await Until(() => rt.Status == AppStatus.Running);

            // Maintenance stops the app, here by force, keeps it stopped past a poll cycle, and
            // ExitMaintenance launches it again.
            sup.EnterMaintenance();
            Assert.True(sup.Maintenance);
            await Until(() => rt.Status == AppStatus.Stopped);
            await Task.Delay(1500);
            Assert.Equal(AppStatus.Stopped, rt.Status);
            Assert.Empty(Pids(target));

            sup.ExitMaintenance();
            await Until(() => rt.Status == AppStatus.Running);
            Assert.Single(Pids(target));
        }
        finally { KillAll(target); }
    }

    [Fact]
    public async Task StateChanged_arrives_on_every_cycle_while_an_app_runs_steadily()
    {
        var target = CopyOf("sleep");
        try
        {
            var s = Fast();
            var rt = new AppRuntime(new ManagedApp { Name = "Till", LaunchTarget = target, Arguments = "30" }, s);
            using var sup = Watch(s, new ConcurrentQueue<AlertInfo>(), rt);
            await Until(() => rt.Status == AppStatus.Running);

            // From here on nothing about the app changes; the services rows still need a refresh each cycle.
            var raised = 0;
            // Hooked only once Running, so just the steady cycles count; at one-second polling,
            // 3.5 s should give 3 to 5 events.
            sup.StateChanged += () => Interlocked.Increment(ref raised);
            await Task.Delay(3500);
            Assert.Equal(AppStatus.Running, rt.Status);
            Assert.InRange(raised, 3, 5);
        }
        finally { KillAll(target); }
    }

    [Fact]
    public void Backoff_grows_to_the_cap_and_the_crash_loop_counts_only_its_window()
    {
        var s = new GlobalSettings
        {
            BackoffBaseSeconds = 2, BackoffFactor = 2.0, BackoffMaxSeconds = 30, CrashLoopMaxRetries = 2, CrashLoopWindowSeconds = 60
        };
        var policy = new RestartPolicy(s);
        // Delay n is base times factor to the n, capped at the max: 2, 4, 8, 16, then 32 capped to
        // 30.
        Assert.Equal(new double[] { 2, 4, 8, 16, 30, 30 }, Enumerable.Range(0, 6).Select(n => policy.DelayFor(n).TotalSeconds));

        var t0 = DateTime.UtcNow;
        // RecordFailure returns true once failures inside the 60 s window exceed 2: at 66 s the
        // ones at 10, 65 and 66 count, three in all.
        Assert.False(policy.RecordFailure(t0));
        Assert.Equal(TimeSpan.FromSeconds(2), policy.NextDelay);
        Assert.False(policy.RecordFailure(t0.AddSeconds(10)));
        Assert.Equal(TimeSpan.FromSeconds(4), policy.NextDelay);
        // The first failure has left the window, so this is the second of two.
        Assert.False(policy.RecordFailure(t0.AddSeconds(65)));
        Assert.True(policy.RecordFailure(t0.AddSeconds(66)));

        // Reset clears the count, so the next failure is the first again with a 2 s delay.
        policy.Reset();
        Assert.False(policy.RecordFailure(t0.AddSeconds(67)));
        Assert.Equal(TimeSpan.FromSeconds(2), policy.NextDelay);
    }
}
