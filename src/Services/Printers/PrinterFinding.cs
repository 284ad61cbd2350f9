namespace AppDashboard.Services.Printers;

/// <summary>
/// What one scan found about the print system, one installed printer or one label port.
/// </summary>
public sealed class PrinterFinding
{
    /// <param name="prs">The label port's .prs file; null for anything else.</param>
    public PrinterFinding(string displayName, PrinterState state, string headline, string detail, PrsPrinter? prs)
    {
        DisplayName = displayName;
        State = state;
        Headline = headline;
        Detail = detail;
        Prs = prs;
    }

    public string DisplayName { get; }
    public PrinterState State { get; }
    public string Headline { get; }
    public string Detail { get; }
    public PrsPrinter? Prs { get; }

    /// <summary>The finding about the Windows print system rather than one printer.</summary>
    public bool IsPrintSystem { get; init; }

    /// <summary>The few words shown on the row's status pill.</summary>
    public string? ShortLabel { get; init; }

    /// <summary>Windows name of the printer a label port prints through, when one matched.</summary>
    public string? MatchedPrinter { get; init; }

    /// <summary>A problem the printer keeps printing through, so only worth mentioning.</summary>
    public bool Advisory { get; init; }

    /// <summary>The Windows printer name, or the label port.</summary>
    public string Key => Prs?.PortLabel ?? DisplayName;

    public bool NeedsAttention => State != PrinterState.Ok;

    /// <summary>The device itself is in trouble, rather than how this PC is set up for it.</summary>
    public bool IsDeviceProblem => State is PrinterState.Offline or PrinterState.Error or PrinterState.Unreachable;
}
