namespace AppDashboard.Services;

/// <summary>
/// Launches, finds (by ProcessKey) and stops an app's processes. Placeholder: nothing calls a
/// member yet.
/// </summary>
public sealed class ProcessController
{
}
