using System;

namespace AppDashboard.Services.Printers;

/// <summary>
/// A printer as Windows sees it, as a plain value that can be fed to <see cref="PrinterDoctor"/>.
/// </summary>
/// <param name="Name">Windows' display name - for a shared printer this is the full UNC path.</param>
/// <param name="Driver">The driver in use.</param>
/// <param name="PortName">The port name, as Windows shows it.</param>
/// <param name="HostAddress">
/// The printer's address on a Standard TCP/IP port. Null for anything without an address - a USB
/// or local port, or a shared printer.
/// </param>
/// <param name="PortProtocol">RAW = 1, LPR = 2; 0 when not reported.</param>
/// <param name="PortNumber">The TCP port number (9100 for a standard raw port).</param>
/// <param name="WorkOffline">True when "Use Printer Offline" is set on the queue.</param>
/// <param name="DetectedErrorState">The printer's detected error state (3 low paper through 11 output bin full).</param>
/// <param name="PrinterStatus">The queue's printer status (7 = offline).</param>
/// <param name="IsDefault">True when this is the Windows default printer.</param>
public sealed record InstalledPrinter(
    string Name,
    string Driver,
    string PortName,
    string? HostAddress,
    uint PortProtocol,
    uint PortNumber,
    bool WorkOffline,
    uint DetectedErrorState,
    uint PrinterStatus,
    bool IsDefault)
{
    /// <summary>True when <see cref="HostAddress"/> was inferred rather than read from the port.</summary>
    public bool HostAddressInferred { get; init; }

    /// <summary>False when the driver cannot report the printer's own status back.</summary>
    public bool ReportsStatus { get; init; }

    // --- Derived values ---

    /// <summary>Windows reports a problem with the printer itself.</summary>
    public bool HasError => DetectedErrorState is
        3       // low paper
        or 4    // no paper
        or 5    // low toner
        or 6    // no toner
        or 7    // door open
        or 8    // jammed
        or 10   // service requested
        or 11;  // output bin full

    /// <summary>An error the printer keeps printing through, so only worth mentioning.</summary>
    public bool IsAdvisoryError => DetectedErrorState is
        3 or 5; // low paper, low toner

    /// <summary>The spooler has taken the printer out of service.</summary>
    public bool IsOffline => WorkOffline
                             || DetectedErrorState == 9   // offline
                             || PrinterStatus == 7;       // offline

    /// <summary>A Standard TCP/IP port with a known address.</summary>
    public bool IsTcpIp => !string.IsNullOrEmpty(HostAddress);

    /// <summary>A network path rather than a locally attached device.</summary>
    public bool IsSharedConnection => Name.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>True when the port speaks raw printing (port 9100).</summary>
    public bool IsRaw => PortProtocol == 1
                         || (PortProtocol == 0 && IsTcpIp); // 0 = not reported; assume raw for TCP/IP.

    /// <summary>
    /// A port number of 0 means not reported and is treated as the standard raw port. For example,
    /// 0 gives 9100 and 515 stays 515.
    /// </summary>
    public int RawPort => PortNumber > 0 ? (int)PortNumber : 9100;

    /// <summary>
    /// Covers the same codes as HasError. State 9 (offline) and any unlisted code read as "an
    /// error", so call this for printers where HasError holds.
    /// </summary>
    public string ErrorText => DetectedErrorState switch
    {
        3 => "low paper",
        4 => "out of paper",
        5 => "low toner",
        6 => "out of toner",
        7 => "a door is open",
        8 => "jammed",
        10 => "needs service",
        11 => "output bin full",
        _ => "an error",
    };
};
