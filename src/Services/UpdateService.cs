using AppDashboard.Models;

namespace AppDashboard.Services;

/// <summary>
/// Checks the update feed and hands an install off to Setup. Placeholder until the checks are
/// written.
/// </summary>
public sealed class UpdateService
{
    public UpdateService(GlobalSettings settings, Action<UpdateHandoff> onHandoff) =>
        throw new NotImplementedException();

    public static Version CurrentVersion => throw new NotImplementedException();
    public static string CurrentVersionText => throw new NotImplementedException();
    public static string UpdatesDir => throw new NotImplementedException();

    /// <summary>How long a handoff that did not install is reported before it is tried again.</summary>
    public static TimeSpan FailedRetryCooldown => throw new NotImplementedException();

    public Task CheckAsync(CancellationToken ct) => throw new NotImplementedException();

    public static bool TryParseVersion(string text, out Version version) => throw new NotImplementedException();

    /// <summary>The version with unset parts as zero, so versions compare part for part.</summary>
    public static Version Norm(Version v) => throw new NotImplementedException();

    public static void CleanupStale() => throw new NotImplementedException();
    public static void LogPriorUpdateFailures() => throw new NotImplementedException();
}
