using System.Management;
using System.Text.RegularExpressions;

namespace AppDashboard.Services.Printers;

/// <summary>
/// The printers and drivers Windows reports, read through WMI (Win32_Printer with its
/// Win32_TCPIPPrinterPort, and Win32_PrinterDriver). Read-only.
/// </summary>
public static class PrinterInventory
{
    /// <summary>A port named for its address, such as "IP_192.168.2.55".</summary>
    private static readonly Regex IpPortRx = new(@"^IP_(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})$", RegexOptions.IgnoreCase);

    /// <summary>Every installed printer, or an empty list when Windows would not answer.</summary>
    public static IReadOnlyList<InstalledPrinter> Snapshot() =>
        TrySnapshot(out var printers) ? printers : Array.Empty<InstalledPrinter>();

    /// <summary>False when Windows would not answer, so "no printers" is never guessed from a failed read.</summary>
    public static bool TrySnapshot(out IReadOnlyList<InstalledPrinter> printers)
    {
        try
        {
            var ports = ReadTcpPorts();
            var list = new List<InstalledPrinter>();

            using var search = new ManagementObjectSearcher(
                "SELECT Name, DriverName, PortName, WorkOffline, DetectedErrorState, PrinterStatus, Default FROM Win32_Printer");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    var portName = mo["PortName"] as string ?? "";
                    ports.TryGetValue(portName, out var port);
                    var host = string.IsNullOrWhiteSpace(port.Host) ? null : port.Host.Trim();

                    // Without a TCP/IP port record, the address is read off an "IP_a.b.c.d" port
                    // name and marked as inferred.
                    var inferred = false;
                    var m = IpPortRx.Match(portName.Trim());
                    if (host == null && m.Success && PrinterOps.IsValidIp(m.Groups[1].Value))
                    {
                        host = m.Groups[1].Value;
                        inferred = true;
                    }

                    list.Add(new InstalledPrinter(
                        mo["Name"] as string ?? "",
                        mo["DriverName"] as string ?? "",
                        portName,
                        host,
                        port.Protocol,
                        port.Number,
                        (mo["WorkOffline"] as bool?) ?? false,
                        Convert.ToUInt32(mo["DetectedErrorState"] ?? 0),
                        Convert.ToUInt32(mo["PrinterStatus"] ?? 0),
                        (mo["Default"] as bool?) ?? false)
                    { HostAddressInferred = inferred });
                }

            printers = list;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read the installed printers: " + ex.Message, "Printers");
            printers = Array.Empty<InstalledPrinter>();
            return false;
        }
    }

    /// <summary>
    /// The installed driver names. Windows reports each as "name,version,environment", so only the
    /// part before the first comma is kept. Empty when Windows would not answer.
    /// </summary>
    public static IReadOnlyList<string> InstalledDriverNames()
    {
        try
        {
            var names = new List<string>();
            using var search = new ManagementObjectSearcher("SELECT Name FROM Win32_PrinterDriver");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    var name = (mo["Name"] as string ?? "").Split(',')[0].Trim();
                    if (name.Length > 0) names.Add(name);
                }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read the installed printer drivers: " + ex.Message, "Printers");
            return Array.Empty<string>();
        }
    }

    /// <summary>Standard TCP/IP ports by name: address, protocol (1 raw, 2 LPR) and port number.</summary>
    private static Dictionary<string, (string? Host, uint Protocol, uint Number)> ReadTcpPorts()
    {
        var ports = new Dictionary<string, (string? Host, uint Protocol, uint Number)>(StringComparer.OrdinalIgnoreCase);
        using var search = new ManagementObjectSearcher(
            "SELECT Name, HostAddress, Protocol, PortNumber FROM Win32_TCPIPPrinterPort");
        using var results = search.Get();
        foreach (ManagementObject mo in results)
            using (mo)
            {
                if (mo["Name"] is string name)
                    ports[name] = (mo["HostAddress"] as string,
                        Convert.ToUInt32(mo["Protocol"] ?? 0), Convert.ToUInt32(mo["PortNumber"] ?? 0));
            }
        return ports;
    }
}
