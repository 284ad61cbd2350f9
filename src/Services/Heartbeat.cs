using System;
using System.IO;
using System.Threading;

namespace AppDashboard.Services;

/// <summary>
/// The dashboard's liveness beacon to an outside watchdog.
///
/// Every <see cref="Interval"/> a background thread overwrites a file with the
/// current UTC time. Because it is a background thread, it keeps running while
/// the UI thread is busy or shows a modal dialog.
///
/// Freshness is not judged here. This class only writes the timestamp and
/// reads it back. A missing or unreadable heartbeat reads as null.
/// </summary>
public sealed class Heartbeat
{
    /// <summary>
    /// How often the background thread rewrites the file.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Where the heartbeat lives: <c>heartbeat</c> in the roaming app folder,
    /// beside <c>config.json</c>.
    /// </summary>
    public static string Path { get; } =
        System.IO.Path.Combine(AppPaths.Roaming, "heartbeat");

    /// <summary>
    /// Thirty failures at one every 10 seconds is about 5 minutes between repeated warnings.
    /// </summary>
    private const int LogEveryNthFailure = 30; // ~5 minutes at the 10-second cadence
    private const int ReadAttempts = 3;
    private const int ReadRetryDelayMs = 50;

    /// <summary>
    /// Fixed at construction, so one instance always beats to the same file.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Counts failed writes since the last success. It feeds the log throttle and the recovery
    /// message, and is reset only by a successful write.
    /// </summary>
    private int _consecutiveFailures;

    public Heartbeat() : this(Path) { }

    /// <summary>
    /// Internal so the tests can point the writer at a scratch directory.
    /// </summary>
    internal Heartbeat(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Writes the current UTC time (ticks, as text) over the file.
    ///
    /// NEVER THROWS. This runs on a background thread, so an exception would
    /// bring the process down. Failure is logged at a bounded rate: the first
    /// occurrence, then every Nth. A persistent fault leaves evidence without
    /// writing one log line every 10 seconds.
    /// </summary>
    public bool Beat()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_path);
            // Recreates the folder on every beat, so a deleted app folder heals on the next tick.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The tick count is written as plain text, for example "638000000000000000". The
            // reader parses exactly this form.
            File.WriteAllText(_path, DateTime.UtcNow.Ticks.ToString());
            // A recovery line is logged only after at least one failure, so normal beats write
            // nothing.
            if (_consecutiveFailures > 0)
            {
                Logger.Info(
                    $"Liveness heartbeat is writing again after {_consecutiveFailures} failed attempt(s).",
                    nameof(Heartbeat));
                _consecutiveFailures = 0;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Post-increment checks the old count: failures 1, 31, 61 and so on log (counts 0, 30,
            // 60), and the rest stay silent.
            if (_consecutiveFailures++ % LogEveryNthFailure == 0)
                Logger.Warn(
                    $"Could not write the liveness heartbeat at {_path}: " +
                    $"{ex.GetType().Name}: {ex.Message}",
                    nameof(Heartbeat));
            return false;
        }
    }

    /// <summary>
    /// The time of the last beat, or null when there is none to judge (absent,
    /// empty, unparseable, or never readable).
    ///
    /// NEVER THROWS: a reader that cannot read the file gets null. Torn reads are
    /// tolerated too. If the writer holds the file for a moment, three short
    /// attempts are enough to wait it out.
    /// </summary>
    public static DateTime? LastBeatUtc() => LastBeatUtc(Path);

    internal static DateTime? LastBeatUtc(string path)
    {
        // Only IO and access exceptions reach the sleep and go round again. A missing file or any
        // other exception returns at once.
        for (int attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                // The range check stops the DateTime constructor from throwing on zero, negative
                // or overlarge ticks. Text that parses badly is also retried rather than returned.
                if (long.TryParse(text, out var ticks) &&
                    ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
                    return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch (IOException) { /* torn or contended read — retry */ }
            catch (UnauthorizedAccessException) { /* locked — retry */ }
            catch { return null; } // unreadable — no opinion, never a reason to act
            // No sleep after the last attempt, so a read that fails every time waits at most 2 ×
            // 50 ms.
            if (attempt < ReadAttempts) Thread.Sleep(ReadRetryDelayMs);
        }
        return null;
    }
}
