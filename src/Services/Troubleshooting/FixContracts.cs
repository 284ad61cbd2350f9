/*
 * Sorts fixes by domain and kind, and declares the contract for a handler that serves one domain.
 */
using AppDashboard.Services.Platform;

namespace AppDashboard.Services.Troubleshooting;

public enum FixDomain
{
    None,
    Printer,
    ElevatedLaunch,
}

public enum FixKind
{
    GuidedOnly,

    PrinterResumeOffline,
    PrinterClearQueueRestartSpooler,
    PrinterCorrectTcpPortAddress,
    PrinterAddTcpIp,
    PrinterAddUnc,
    PrinterStartSpooler,
    PrinterRefreshSharedConnection,

    /// <summary>
    /// Elevated-launch values start at 20, apart from the printer values 1 to 7, so
    /// ElevatedLaunchRemoveTask is 21.
    /// </summary>
    ElevatedLaunchRegisterTask = 20,
    ElevatedLaunchRemoveTask,
}

public interface IFixHandler
{
    FixDomain Domain { get; }

    FixResult Run(FixDescriptor descriptor);
}
