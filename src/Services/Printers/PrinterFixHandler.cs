using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers;

/// <summary>
/// Runs each printer fix kind through its PrinterOps operation, with the descriptor's printer
/// arguments and its dry-run flag.
/// </summary>
public sealed class PrinterFixHandler : IFixHandler
{
    public FixDomain Domain => FixDomain.Printer;

    public FixResult Run(FixDescriptor descriptor)
    {
        var args = descriptor.Printer;
        if (args == null) return FixResult.Fail("The fix instructions are missing their parameters.");

        var dryRun = descriptor.DryRun;
        return descriptor.Kind switch
        {
            FixKind.PrinterResumeOffline => PrinterOps.ResumeOffline(args, dryRun),
            FixKind.PrinterClearQueueRestartSpooler => PrinterOps.ClearQueueRestartSpooler(dryRun),
            FixKind.PrinterCorrectTcpPortAddress => PrinterOps.CorrectTcpPortAddress(args, dryRun),
            FixKind.PrinterAddTcpIp => PrinterOps.AddTcpIpPrinter(args, dryRun),
            FixKind.PrinterAddUnc => PrinterOps.AddUncPrinter(args, dryRun),
            FixKind.PrinterRefreshSharedConnection => PrinterOps.RefreshSharedConnection(args, dryRun),
            FixKind.PrinterStartSpooler => PrinterOps.StartSpooler(dryRun),
            _ => FixResult.Fail("This problem has no automatic fix."),
        };
    }
}
