using System.Diagnostics;

namespace AppDashboard.Services.WebPortal;

/// <summary>
/// Opens the portal to the LAN: a URL reservation (http.sys refuses plain http
/// to non-loopback without it) plus a Windows Firewall rule scoped to the local
/// subnet.
///
/// Elevation: netsh needs admin, so the netsh calls run through a single UAC
/// prompt.
/// </summary>
public static class PortalNetwork
{
    private const string FirewallRule = "Clinic Concierge Portal";

    /// <summary>Reserve the URL and add the subnet-scoped firewall rule. Returns
    /// false if the user declined the elevation prompt or netsh failed.</summary>
    public static bool EnableLan(int port)
    {
        // The reservation names the current user so this unelevated process can listen on it.
        string user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
        // All commands share one cmd.exe run, so there is one UAC prompt, and & runs each command
        // even if the previous one fails. Deleting the rule first keeps repeated enables from
        // stacking duplicate rules.
        return RunElevated(
            $"http add urlacl url=http://+:{port}/ user=\"{user}\" & " +
            $"netsh advfirewall firewall delete rule name=\"{FirewallRule}\" & " +
            $"netsh advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow protocol=TCP " +
            $"localport={port} profile=private,domain remoteip=localsubnet");
    }

    /// <summary>Back to 127.0.0.1-only: drop the reservation and the firewall rule.</summary>
    public static bool DisableLan(int port)
    {
        return RunElevated(
            $"http delete urlacl url=http://+:{port}/ & " +
            $"netsh advfirewall firewall delete rule name=\"{FirewallRule}\"");
    }

    private static bool RunElevated(string netshArgs)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                // UseShellExecute + runas is how a Process gets a UAC consent prompt.
                Arguments = "/c netsh " + netshArgs,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            // If the 30-second wait times out, reading ExitCode throws and the catch returns
            // false.
            p?.WaitForExit(30_000);
            return p is not null && p.ExitCode == 0;
        }
        catch
        {
            return false; // user declined UAC, or netsh unavailable
        }
    }
}
