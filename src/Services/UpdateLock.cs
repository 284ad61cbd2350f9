namespace AppDashboard.Services;

/// <summary>
/// The marker that says an update is still applying. Placeholder until the marker is written.
/// </summary>
public static class UpdateLock
{
    public static bool IsActive() => throw new NotImplementedException();
    public static void Clear() => throw new NotImplementedException();
}
