/*
 * Enums for an update's outcome, the result of configuring auto-logon, and log severity.
 */
namespace AppDashboard.Services;

public enum UpdateReport
{
    Nothing,

    Installed,

    StillApplying,

    DidNotInstall,
}

public enum AutoLogonResult
{
    Ok,
    NeedsElevation,
    Failed,
}

public enum LogLevel
{
    Info,
    Warn,
    Error,
}
