namespace AppDashboard.Services;

/// <summary>
/// The verdict of one end-to-end start attempt.
///
/// A failed start returns Started=false with a non-null `Failure`. This works
/// the same way <see cref="StopOutcome"/> reports survivors rather than
/// staying silent.
/// </summary>
public sealed record LaunchAttempt(bool Started, string? Failure);
