namespace AppDashboard.Services.Troubleshooting;

public enum FixInputKind
{
    /// <summary>
    /// IPv4 is the only input kind and is therefore also the default.
    /// </summary>
    IPv4,
}

public enum FixElevation
{
    /// <summary>
    /// None is 0, the default elevation.
    /// </summary>
    None,
    RequiresAdmin,
    MustBePerUser,
}
