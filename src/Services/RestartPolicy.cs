using AppDashboard.Models;

namespace AppDashboard.Services;

/// <summary>
/// One per app: how long to wait before the next restart and when to give up. The settings are
/// read on every call, so a change made in Settings applies to the next failure.
/// </summary>
public sealed class RestartPolicy
{
    private readonly GlobalSettings _settings;

    /// <summary>When each failure still inside the crash-loop window happened, oldest first.</summary>
    private readonly Queue<DateTime> _failures = new();

    public RestartPolicy(GlobalSettings settings) => _settings = settings;

    /// <summary>Failures counted within the crash-loop window.</summary>
    public int Failures => _failures.Count;

    /// <summary>
    /// The wait before retry number <paramref name="retry"/> (0 for the first):
    /// BackoffBaseSeconds × BackoffFactor^retry, never more than BackoffMaxSeconds.
    /// </summary>
    public TimeSpan DelayFor(int retry)
    {
        var seconds = _settings.BackoffBaseSeconds * Math.Pow(_settings.BackoffFactor, Math.Max(0, retry));
        return TimeSpan.FromSeconds(Math.Min(seconds, _settings.BackoffMaxSeconds));
    }

    /// <summary>The wait before the next retry, going by the failures counted so far.</summary>
    public TimeSpan NextDelay => DelayFor(_failures.Count - 1);

    /// <summary>
    /// Counts a failure at <paramref name="now"/>. True when there have now been more than
    /// CrashLoopMaxRetries failures within CrashLoopWindowSeconds: the app is crash-looping.
    /// </summary>
    public bool RecordFailure(DateTime now)
    {
        _failures.Enqueue(now);
        var windowStart = now - TimeSpan.FromSeconds(_settings.CrashLoopWindowSeconds);
        while (_failures.Peek() < windowStart) _failures.Dequeue();
        return _failures.Count > _settings.CrashLoopMaxRetries;
    }

    /// <summary>Forgets every failure: the app ran long enough, or the person started it again.</summary>
    public void Reset() => _failures.Clear();
}
