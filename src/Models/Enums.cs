/*
 * Enums for an app's lifecycle status, a rolled-up overall state, and whether stopping is graceful
 * or forced.
 */
namespace AppDashboard.Models;

public enum AppStatus
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Backoff,
    Failed,
    Waiting,
}

public enum RollupState
{
    Idle,
    Healthy,
    Attention,
    Failed,
    Paused,
}

public enum StopBehavior
{
    Graceful,

    ForceTerminate,
}
