using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppDashboard.Models;

namespace AppDashboard.Services;

/// <summary>
/// Checks the update feed (<see cref="GlobalSettings.UpdateFeedUrl"/>) and hands an install off to
/// Setup: the installer for this machine is downloaded into <see cref="UpdatesDir"/>, the
/// <see cref="UpdateLock"/> is set, the hand-off is written, Setup is started and the caller is told,
/// so the app can close while Setup runs.
///
/// Every attempt is recorded with its version and time. A version that was attempted within
/// <see cref="FailedRetryCooldown"/> is not tried again, whether it failed here or Setup did not
/// install it.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// One client shared by all checks. The timeout covers the feed and the installer's response
    /// headers; the installer's body streams to disk for as long as it takes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>How long Setup may still be running after it is started.</summary>
    private static readonly TimeSpan SetupHold = TimeSpan.FromMinutes(5);

    /// <summary>Downloaded installers carry this prefix, so CleanupStale removes only them.</summary>
    private const string InstallerPrefix = "ClinicConcierge-Setup-";

    private static string AttemptPath => Path.Combine(UpdatesDir, "last-attempt.json");

    private readonly GlobalSettings _settings;
    private readonly Action<UpdateHandoff> _onHandoff;

    public UpdateService(GlobalSettings settings, Action<UpdateHandoff> onHandoff)
    {
        _settings = settings;
        _onHandoff = onHandoff;
    }

    /// <summary>The assembly's version (the project file sets it) in three parts, e.g. 2.1.0.</summary>
    public static Version CurrentVersion { get; } =
        new(Norm(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0)).ToString(3));

    /// <summary>"2.1.0": the same form UpdateHandoff writes.</summary>
    public static string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>%LOCALAPPDATA%\ClinicConcierge\updates - installers, the hand-off and the lock.</summary>
    public static string UpdatesDir => Path.Combine(AppPaths.Local, "updates");

    /// <summary>How long a handoff that did not install is reported before it is tried again.</summary>
    public static TimeSpan FailedRetryCooldown { get; } = TimeSpan.FromHours(24);

    /// <summary>This machine's key in the manifest's <c>platforms</c>, e.g. <c>windows-x86_64</c>.</summary>
    internal static string PlatformKey => "windows-" + RuntimeInformation.OSArchitecture switch
    {
        Architecture.Arm64 => "aarch64",
        Architecture.X86 => "i686",
        _ => "x86_64",
    };

    /// <summary>
    /// Does nothing when AutoUpdate is off or the feed offers no newer version. NEVER THROWS: a feed
    /// that cannot be read is logged; a failure after a newer version was found is also recorded,
    /// clears the lock and the hand-off, and holds that version back for the cooldown.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct)
    {
        if (!_settings.AutoUpdate) return;

        Version? target = null;
        UpdateHandoff handoff;
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                await Http.GetStringAsync(_settings.UpdateFeedUrl, ct).ConfigureAwait(false));
            if (manifest is null || !TryParseVersion(manifest.Version, out var version)
                || Norm(version) <= Norm(CurrentVersion) || AttemptedRecently(version))
                return;
            target = version;

            if (manifest.Platforms is null || !manifest.Platforms.TryGetValue(PlatformKey, out var platform)
                || string.IsNullOrWhiteSpace(platform.Url))
                throw new InvalidOperationException("the update feed has no installer for " + PlatformKey);

            Directory.CreateDirectory(UpdatesDir);
            var ext = Path.GetExtension(new Uri(platform.Url).AbsolutePath);
            var installer = Path.Combine(UpdatesDir, InstallerPrefix + Text(version) + (ext.Length > 0 ? ext : ".exe"));
            using (var response = await Http.GetAsync(platform.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(installer);
                await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            UpdateLock.Set(SetupHold);
            handoff = UpdateHandoff.Write(CurrentVersion, version, manifest.Notes);
            // Through the shell, so a Setup that needs administrator rights can ask for them.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
            Record(new Attempt { Version = Text(version), Utc = DateTime.UtcNow });
            Logger.Info("Handed the update to " + Text(version) + " off to Setup", "Update");
        }
        catch (Exception ex)
        {
            if (target is null)
            {
                Logger.Warn("Could not check for updates: " + ex.Message, "Update");
                return;
            }
            Logger.Error("Update to " + Text(target) + " failed: " + ex.Message, "Update");
            Record(new Attempt { Version = Text(target), Utc = DateTime.UtcNow, Error = ex.Message });
            UpdateLock.Clear();
            UpdateHandoff.Clear();
            return;
        }

        // Setup is already running, so a failure from here on is only logged.
        try { _onHandoff(handoff); }
        catch (Exception ex) { Logger.Warn("Could not close for the update: " + ex.Message, "Update"); }
    }

    /// <summary>Accepts "2.1", "2.1.0" and "v2.1.0".</summary>
    public static bool TryParseVersion(string text, out Version version)
    {
        var t = (text ?? "").Trim();
        if (t.StartsWith('v') || t.StartsWith('V')) t = t[1..];
        bool ok = Version.TryParse(t, out var parsed);
        version = parsed ?? new Version();
        return ok;
    }

    /// <summary>The version with unset parts as zero, so versions compare part for part.</summary>
    public static Version Norm(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Removes installers left in UpdatesDir by earlier updates. Best-effort.</summary>
    public static void CleanupStale()
    {
        try
        {
            if (!Directory.Exists(UpdatesDir)) return;
            foreach (var file in Directory.GetFiles(UpdatesDir, InstallerPrefix + "*"))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Logs the last update that failed here, once, on the start after it. A hand-off that Setup did
    /// not install is reported by the app from the hand-off instead.
    /// </summary>
    public static void LogPriorUpdateFailures()
    {
        var attempt = Read();
        if (attempt?.Error is null || attempt.Reported) return;
        Logger.Warn($"An earlier update to {attempt.Version} failed at {attempt.Utc.ToLocalTime():yyyy-MM-dd HH:mm}: "
            + $"{attempt.Error}. It will be tried again after {(attempt.Utc + FailedRetryCooldown).ToLocalTime():yyyy-MM-dd HH:mm}.", "Update");
        attempt.Reported = true;
        Record(attempt);
    }

    private static string Text(Version v) => Norm(v).ToString(3);

    private static bool AttemptedRecently(Version version)
    {
        var attempt = Read();
        return attempt is not null && attempt.Version == Text(version)
            && DateTime.UtcNow - attempt.Utc < FailedRetryCooldown;
    }

    /// <summary>Null when there is no record or it cannot be read.</summary>
    private static Attempt? Read()
    {
        try { return File.Exists(AttemptPath) ? JsonSerializer.Deserialize<Attempt>(File.ReadAllText(AttemptPath)) : null; }
        catch { return null; }
    }

    /// <summary>Best-effort: without the record the version is simply tried again on the next check.</summary>
    private static void Record(Attempt attempt)
    {
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            File.WriteAllText(AttemptPath, JsonSerializer.Serialize(attempt));
        }
        catch { }
    }

    /// <summary>The last version tried, when, and why it failed (null for a hand-off to Setup).</summary>
    private sealed class Attempt
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("utc")] public DateTime Utc { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("reported")] public bool Reported { get; set; }
    }
}
