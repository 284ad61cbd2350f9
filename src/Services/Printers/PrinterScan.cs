namespace AppDashboard.Services.Printers;

/// <summary>
/// One printer scan. A stopped print system is the cause behind every printer, so when
/// <paramref name="PrintSystem"/> is set the other lists are not reported.
/// </summary>
/// <param name="PrintSystem">The print system finding; null while it runs.</param>
/// <param name="Installed">One finding per installed printer.</param>
/// <param name="LabelPrint">One finding per label port, when label printing is in use.</param>
public sealed record PrinterScan(
    PrinterFinding? PrintSystem,
    IReadOnlyList<PrinterFinding> Installed,
    IReadOnlyList<PrinterFinding> LabelPrint);
