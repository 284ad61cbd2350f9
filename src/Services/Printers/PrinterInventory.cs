namespace AppDashboard.Services.Printers;

/// <summary>
/// The printers and drivers Windows reports. Placeholder until the WMI reads are written.
/// </summary>
public static class PrinterInventory
{
    public static IReadOnlyList<InstalledPrinter> Snapshot() => throw new NotImplementedException();

    /// <summary>False when Windows would not answer.</summary>
    public static bool TrySnapshot(out IReadOnlyList<InstalledPrinter> printers) =>
        throw new NotImplementedException();

    public static IReadOnlyList<string> InstalledDriverNames() => throw new NotImplementedException();
}
