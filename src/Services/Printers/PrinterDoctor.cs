namespace AppDashboard.Services.Printers;

/// <summary>
/// Matches a label port to the Windows printer it prints through.
/// </summary>
public static class PrinterDoctor
{
    /// <summary>
    /// By address for a TCP/IP port or a share named by address (a share is also found by its
    /// name, since a shared printer's Windows name is its UNC path), by name for a share named by
    /// host, by model (driver or name) for a local printer, and the default printer when the port
    /// names none. Null when nothing matches.
    /// </summary>
    public static InstalledPrinter? FindMatch(PrsPrinter prs, IReadOnlyList<InstalledPrinter> installed) => prs.Kind switch
    {
        PrinterConnectionKind.TcpIp => ByIp(prs, installed),
        PrinterConnectionKind.UncIp => ByIp(prs, installed) ?? ByName(prs.Unc, installed),
        PrinterConnectionKind.UncHost => ByName(prs.Unc, installed),
        PrinterConnectionKind.Local => installed.FirstOrDefault(p => Same(p.Driver, prs.Model) || Same(p.Name, prs.Model)),
        _ => installed.FirstOrDefault(p => p.IsDefault),
    };

    private static InstalledPrinter? ByIp(PrsPrinter prs, IReadOnlyList<InstalledPrinter> installed) =>
        installed.FirstOrDefault(p => PrinterOps.SameIp(p.HostAddress, prs.Ip));

    private static InstalledPrinter? ByName(string? name, IReadOnlyList<InstalledPrinter> installed) =>
        installed.FirstOrDefault(p => Same(p.Name, name));

    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
