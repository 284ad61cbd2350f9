using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace AppDashboard.Services.Platform;

/// <summary>
/// Whether ClinicConcierge is actually holding administrator rights.
/// </summary>
public static class Elevation
{
    /// <summary>
    /// Whether this process is running with administrator privileges right now, as opposed to merely
    /// being able to obtain them.
    /// </summary>
    public static bool IsElevated()
    {
        // Any failure while reading the token counts as not elevated rather than stopping the
        // checks.
        try
        {
            // The identity holds a token handle and is disposed when the method leaves.
            using var who = WindowsIdentity.GetCurrent();
            // With UAC, a filtered admin token fails this role test, so only a process actually
            // elevated passes.
            return new WindowsPrincipal(who).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // No identity / no way of checking it: we could not prove it.
            return false;
        }
    }

    /// <summary>
    /// Whether this account looks as though it could <em>choose</em> to be an administrator:
    /// either elevated already or a member of the Administrators group.
    /// </summary>
    public static bool LooksLikeAnAdministratorAccount()
    {
        // The same failure rule applies: anything unprovable reads as not an administrator.
        try
        {
            using var who = WindowsIdentity.GetCurrent();
            // An elevated token already proves membership, so the group scan is skipped.
            if (new WindowsPrincipal(who).IsInRole(WindowsBuiltInRole.Administrator)) return true;

            // The built-in Administrators SID is the same on every machine, so no domain SID is
            // passed.
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // When UAC filters the token, the Administrators SID stays in it as deny-only, which
            // the role test and Groups (enabled groups only) miss; the claims still list it.
            return who.Groups is not null && who.Groups.Any(g => g.Value == admins.Value)
                || who.Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == admins.Value);
        }
        catch
        {
            return false;
        }
    }
}
