using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers;

/// <summary>
/// Runs each printer fix kind through its PrinterOps operation. Placeholder until the dispatch is
/// written.
/// </summary>
public sealed class PrinterFixHandler : IFixHandler
{
    public FixDomain Domain => FixDomain.Printer;

    public FixResult Run(FixDescriptor descriptor) => throw new NotImplementedException();
}
