namespace AppDashboard.Services.Printers;

/// <summary>
/// Matches a label port to the Windows printer it prints through. Placeholder until the match is
/// written.
/// </summary>
public static class PrinterDoctor
{
    public static InstalledPrinter? FindMatch(PrsPrinter prs, IReadOnlyList<InstalledPrinter> installed) =>
        throw new NotImplementedException();
}
