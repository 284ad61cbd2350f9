/*
 * The elevation a fix needs: none, administrator rights, or per-user execution.
 */
namespace AppDashboard.Services.Troubleshooting;

public enum FixElevation
{
    None,
    RequiresAdmin,
    MustBePerUser,
}
