using System.ServiceProcess;
using System.Threading;
using AppDashboard.Models;
using AppDashboard.Services.Alerts;

namespace AppDashboard.Services;

/// <summary>
/// Keeps every managed app in its desired state. Every PollIntervalSeconds a cycle on a worker
/// thread adopts apps that are already running, launches wanted apps once their services are up,
/// notices apps that exit or fail to start and restarts them by their <see cref="RestartPolicy"/>.
/// Stops run in the background. Events are raised through the SynchronizationContext the
/// supervisor was created on (the UI thread), or directly when there is none.
/// </summary>
public sealed class Supervisor : IDisposable
{
    private const string Source = "Supervisor";

    private readonly List<AppRuntime> _runtimes;
    private readonly ProcessController _processes;
    private readonly ServiceMonitor _services;
    private readonly GlobalSettings _settings;
    private readonly SynchronizationContext? _context;

    /// <summary>One cycle, request or stop result at a time touches the runtimes.</summary>
    private readonly object _gate = new();

    private readonly Dictionary<AppRuntime, Track> _tracks = new();

    private Timer? _timer;
    private volatile bool _maintenance;
    private bool _disposed;

    /// <summary>No launch before this time, so launches are LaunchStaggerSeconds apart.</summary>
    private DateTime _nextLaunchUtc = DateTime.MinValue;

    /// <summary>What the supervisor keeps per app beyond what the card shows.</summary>
    private sealed class Track
    {
        /// <summary>Whether a cycle has looked at the app yet; a running app is adopted on first sight.</summary>
        public bool Seen;

        /// <summary>When the current backoff ends.</summary>
        public DateTime RetryAtUtc;

        /// <summary>When each dependency was first seen running, by its configured name.</summary>
        public readonly Dictionary<string, DateTime> ServiceUpSince = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <paramref name="runtimes"/> is the caller's own list: apps it adds or removes later are
    /// picked up or dropped by the next cycle.
    /// </summary>
    public Supervisor(List<AppRuntime> runtimes, ProcessController processes, ServiceMonitor services,
        GlobalSettings settings)
    {
        _runtimes = runtimes;
        _processes = processes;
        _services = services;
        _settings = settings;
        _context = SynchronizationContext.Current;
    }

    /// <summary>Raised after any app's state or the maintenance flag changes, and once at the end of each cycle.</summary>
    public event Action? StateChanged;

    /// <summary>Crash, failure and stop alerts, and whatever is passed to <see cref="Announce"/>.</summary>
    public event Action<AlertInfo>? Alerted;

    /// <summary>While true every app is stopped on purpose and nothing is launched or restarted.</summary>
    public bool Maintenance => _maintenance;

    private TimeSpan PollInterval => TimeSpan.FromSeconds(Math.Max(1, _settings.PollIntervalSeconds));

    /// <summary>Begins the cycle; the first runs at once.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_timer != null || _disposed) return;
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, PollInterval);
        }
        Logger.Info("Supervision started", Source);
    }

    /// <summary>Applies a changed PollIntervalSeconds.</summary>
    public void UpdatePollInterval()
    {
        lock (_gate) _timer?.Change(PollInterval, PollInterval);
    }

    /// <summary>Stops every app on purpose; nothing is launched or restarted until <see cref="ExitMaintenance"/>.</summary>
    public void EnterMaintenance()
    {
        List<AppRuntime> stopping;
        lock (_gate)
        {
            if (_maintenance) return;
            _maintenance = true;
            Logger.Info("Maintenance mode on: stopping every app", Source);
            stopping = _runtimes.Where(r => r.Status is not (AppStatus.Stopped or AppStatus.Failed or AppStatus.Stopping)).ToList();
            foreach (var rt in stopping) Set(rt, AppStatus.Stopping, null, "Stopping for maintenance");
        }
        Post(() => StateChanged?.Invoke());
        foreach (var rt in stopping) _ = Task.Run(() => StopNow(rt, restart: false));
    }

    /// <summary>Ends maintenance; the next cycle starts the wanted apps again.</summary>
    public void ExitMaintenance()
    {
        lock (_gate)
        {
            if (!_maintenance) return;
            _maintenance = false;
            Logger.Info("Maintenance mode off: starting the apps again", Source);
        }
        Post(() => StateChanged?.Invoke());
    }

    /// <summary>Wants the app running again and launches it now (once its services are up), with a fresh restart count.</summary>
    public void RequestStart(AppRuntime rt)
    {
        lock (_gate)
        {
            rt.Desired = true;
            rt.Policy.Reset();
            Logger.Info("Start requested", rt.Model.Name);
        }
        // Launching can take a moment (an elevated task), so it is not done on the caller's thread.
        _ = Task.Run(() => Guarded(rt, () => Check(rt, DateTime.UtcNow, launchNow: true)));
    }

    /// <summary>No longer wants the app running and stops it.</summary>
    public void RequestStop(AppRuntime rt)
    {
        lock (_gate)
        {
            rt.Desired = false;
            if (rt.Status == AppStatus.Stopping) return;
            Set(rt, AppStatus.Stopping, null, "Stop requested");
        }
        _ = Task.Run(() => StopNow(rt, restart: false));
    }

    /// <summary>Stops the app and, once it is stopped, starts it again.</summary>
    public void RequestRestart(AppRuntime rt)
    {
        lock (_gate)
        {
            if (rt.Status == AppStatus.Stopping) return;
            Set(rt, AppStatus.Stopping, null, "Restart requested");
        }
        _ = Task.Run(() => StopNow(rt, restart: true));
    }

    /// <summary>Stops an app that is being removed, without waiting and without touching the others.</summary>
    public void StopDetached(AppRuntime rt)
    {
        lock (_gate)
        {
            rt.Desired = false;
            _tracks.Remove(rt);
            Set(rt, AppStatus.Stopping, null, "Removed from the dashboard; stopping it");
        }
        _ = Task.Run(() => StopNow(rt, restart: false));
    }

    /// <summary>Safe to call from a worker thread.</summary>
    public void Announce(AlertInfo alert) => Post(() => Alerted?.Invoke(alert));

    /// <summary>Ends the cycle. The apps keep running.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Tick()
    {
        // A cycle or request still in hand is not waited for; the next tick comes soon enough.
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            if (_disposed) return;
            var now = DateTime.UtcNow;
            // MainViewModel adds and removes runtimes on the UI thread, so the cycle works on a copy.
            var runtimes = _runtimes.ToArray().Where(r => r != null).ToList();
            foreach (var gone in _tracks.Keys.Where(r => !runtimes.Contains(r)).ToList()) _tracks.Remove(gone);
            foreach (var rt in runtimes) Check(rt, now, launchNow: false);
            Post(() => StateChanged?.Invoke());
        }
        catch (Exception ex)
        {
            // The next tick runs a fresh cycle.
            Logger.Error("Supervision cycle failed: " + ex.Message, Source);
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    /// <summary>
    /// Moves one app a step towards what is wanted of it. Under the gate. <paramref name="launchNow"/>
    /// skips the backoff and the launch stagger (a Start or Restart from the person).
    /// </summary>
    private void Check(AppRuntime rt, DateTime now, bool launchNow)
    {
        // A stop in progress owns the app until it reports.
        if (rt.Status == AppStatus.Stopping) return;

        var track = TrackOf(rt);
        var firstLook = !track.Seen;
        track.Seen = true;

        var pids = _processes.Find(rt.Model);
        if (pids.Count > 0)
        {
            MarkRunning(rt, pids, now, adopt: firstLook);
            return;
        }

        if (rt.Status == AppStatus.Running)
        {
            rt.Pid = null;
            rt.RunningSince = null;
            if (rt.Desired && !_maintenance) Fail(rt, track, "It closed without being asked to", now);
            else Set(rt, AppStatus.Stopped, null, "Closed");
            return;
        }

        if (_maintenance || !rt.Desired)
        {
            // Nothing is launched; an app on its way up is simply stopped.
            if (rt.Status is AppStatus.Starting or AppStatus.Waiting or AppStatus.Backoff)
                Set(rt, AppStatus.Stopped, null, "Stopped");
            return;
        }

        if (rt.Status == AppStatus.Starting)
        {
            var timeout = TimeSpan.FromSeconds(_settings.LaunchTimeoutSeconds);
            if (now - (rt.StartingSince ?? now) < timeout) return;
            Fail(rt, track, $"It did not start within {Seconds(_settings.LaunchTimeoutSeconds)}", now);
            return;
        }

        if (rt.Status == AppStatus.Backoff && now < track.RetryAtUtc && !launchNow) return;
        if (!DependenciesReady(rt, track, now)) return;
        if (now < _nextLaunchUtc && !launchNow) return;
        Launch(rt, track, now);
    }

    /// <summary>The app's process is up: it is Running, adopted if it was up when first seen.</summary>
    private void MarkRunning(AppRuntime rt, IReadOnlyList<int> pids, DateTime now, bool adopt)
    {
        if (rt.Status == AppStatus.Running)
        {
            // Running StabilizeSeconds clears the restart count.
            if (rt.Policy.Failures > 0 && now - rt.RunningSince >= TimeSpan.FromSeconds(_settings.StabilizeSeconds))
            {
                rt.Policy.Reset();
                Logger.Info("Running steadily again; its restart count is cleared", rt.Model.Name);
            }
            if (rt.Pid is int pid && pids.Contains(pid)) return;
            rt.Pid = pids[0];
            Changed(rt);
            return;
        }

        if (adopt) rt.Adopted = true;
        rt.Pid = pids[0];
        rt.RunningSince = now;
        rt.StartingSince = null;
        Set(rt, AppStatus.Running, null,
            adopt ? $"Already running (process id {pids[0]}); watching it" : $"Running (process id {pids[0]})");
    }

    /// <summary>
    /// Whether every service the app depends on is running and has been for its DelaySeconds. If
    /// not, the app is Waiting with a note naming the service.
    /// </summary>
    private bool DependenciesReady(AppRuntime rt, Track track, DateTime now)
    {
        foreach (var dep in rt.Model.Dependencies.Where(d => !string.IsNullOrWhiteSpace(d.ServiceName)))
        {
            var resolved = _services.Resolve(dep.ServiceName);
            string note, key;
            if (!resolved.IsInstalled)
            {
                // An engine served from another PC is not this PC's to wait for.
                if (resolved.EngineLooksRemote) continue;
                note = key = $"Waiting for {dep.ServiceName}: it is not installed on this PC";
            }
            else if (_services.StatusOf(resolved.ServiceName!) != ServiceControllerStatus.Running)
            {
                track.ServiceUpSince.Remove(dep.ServiceName);
                note = key = $"Waiting for {resolved.DisplayName ?? resolved.ServiceName} to start";
            }
            else
            {
                if (!track.ServiceUpSince.TryGetValue(dep.ServiceName, out var since))
                    track.ServiceUpSince[dep.ServiceName] = since = now;
                var until = since + TimeSpan.FromSeconds(dep.DelaySeconds);
                if (now >= until) continue;
                note = $"Waiting {Seconds(dep.DelaySeconds)} after {resolved.DisplayName ?? resolved.ServiceName} started";
                key = note + " " + until.ToString("O");
            }

            // The reason is logged once per distinct wait, not on every cycle.
            if (rt.LoggedBlockKey != key)
            {
                rt.LoggedBlockKey = key;
                Logger.Info(note, rt.Model.Name);
            }
            if (rt.Status != AppStatus.Waiting || rt.Note != note)
            {
                rt.Status = AppStatus.Waiting;
                rt.Note = note;
                Changed(rt);
            }
            return false;
        }
        return true;
    }

    private void Launch(AppRuntime rt, Track track, DateTime now)
    {
        _nextLaunchUtc = now + TimeSpan.FromSeconds(_settings.LaunchStaggerSeconds);
        var attempt = _processes.Launch(rt.Model);
        if (!attempt.Started)
        {
            Fail(rt, track, attempt.Failure ?? "It could not be started", now);
            return;
        }
        rt.Adopted = false;
        rt.StartingSince = DateTime.UtcNow;
        Set(rt, AppStatus.Starting, null, rt.Model.NeedsAdmin ? "Launched with administrator rights" : "Launched");
    }

    /// <summary>
    /// A wanted app exited or did not start. With AutoRestart it backs off and is launched again,
    /// until it has failed more than CrashLoopMaxRetries times within CrashLoopWindowSeconds; then
    /// it is Failed and left alone until Start or Restart. Without AutoRestart it stays stopped.
    /// </summary>
    private void Fail(AppRuntime rt, Track track, string reason, DateTime now)
    {
        var name = rt.Model.Name;
        rt.Pid = null;
        rt.RunningSince = null;
        rt.StartingSince = null;

        if (!rt.Model.AutoRestart)
        {
            rt.Desired = false;
            Set(rt, AppStatus.Stopped, reason, reason + "; it does not restart on its own", warn: true);
            Alert(AlertLevel.Warning, $"{name} stopped", $"{reason}. It does not restart on its own; use Start to run it again.");
            return;
        }

        if (rt.Policy.RecordFailure(now))
        {
            rt.Desired = false;
            var why = $"{reason}. It failed {rt.Policy.Failures} times within {Seconds(_settings.CrashLoopWindowSeconds)}, so Concierge stopped trying";
            Set(rt, AppStatus.Failed, why, why, warn: true);
            Alert(AlertLevel.Critical, $"{name} keeps failing", why + ". Use Restart once the problem is fixed.");
            return;
        }

        var delay = rt.Policy.NextDelay;
        track.RetryAtUtc = now + delay;
        var note = $"{reason}. Trying again in {Seconds(delay.TotalSeconds)}";
        Set(rt, AppStatus.Backoff, note, note, warn: true);
        Alert(AlertLevel.Warning, $"{name} stopped", note + ".");
    }

    /// <summary>Stops the app's processes (off the caller's thread) and records what the stop achieved.</summary>
    private void StopNow(AppRuntime rt, bool restart)
    {
        StopOutcome outcome;
        try
        {
            outcome = _processes.Stop(rt.Model, TimeSpan.FromSeconds(_settings.GracefulStopTimeoutSeconds));
        }
        catch (Exception ex)
        {
            outcome = new StopOutcome(0, rt.Pid is int pid ? new[] { pid } : Array.Empty<int>(), ex.Message);
        }

        lock (_gate)
        {
            if (outcome.Stopped)
            {
                rt.Pid = null;
                rt.RunningSince = null;
                rt.StartingSince = null;
                Set(rt, AppStatus.Stopped, null, "Stopped");
                if (!restart) return;
                rt.Desired = true;
                rt.Policy.Reset();
                Guarded(rt, () => Check(rt, DateTime.UtcNow, launchNow: true));
                return;
            }

            // Survivors: it is still running, and the card says why the stop came up short.
            var why = outcome.Describe();
            rt.Pid = outcome.Survivors[0];
            rt.RunningSince ??= DateTime.UtcNow;
            rt.StopFailure = why;
            Set(rt, AppStatus.Running, why, why, warn: true);
            Alert(AlertLevel.Warning, $"{rt.Model.Name} did not stop", why);
        }
    }

    /// <summary>Moves the app to a status with its note, logs the move and tells the UI.</summary>
    private void Set(AppRuntime rt, AppStatus status, string? note, string log, bool warn = false)
    {
        rt.Status = status;
        rt.Note = note;
        // A stop failure stands while the survivors run; any other status ends it.
        if (status != AppStatus.Running) rt.StopFailure = null;
        if (status != AppStatus.Waiting) rt.LoggedBlockKey = null;
        if (warn) Logger.Warn(log, rt.Model.Name);
        else Logger.Info(log, rt.Model.Name);
        Changed(rt);
    }

    private Track TrackOf(AppRuntime rt)
    {
        if (!_tracks.TryGetValue(rt, out var track)) _tracks[rt] = track = new Track();
        return track;
    }

    /// <summary>Runs one app's step under the gate; a throw is logged and the next cycle tries again.</summary>
    private void Guarded(AppRuntime rt, Action step)
    {
        lock (_gate)
        {
            try { step(); }
            catch (Exception ex) { Logger.Error(ex.Message, rt.Model.Name); }
        }
    }

    /// <summary>"1 second", "30 seconds".</summary>
    private static string Seconds(double n) => n == 1 ? "1 second" : $"{n:0} seconds";

    private void Alert(AlertLevel level, string title, string message) => Announce(new AlertInfo(level, title, message));

    private void Changed(AppRuntime rt) => Post(() =>
    {
        rt.Raise();
        StateChanged?.Invoke();
    });

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }
}
