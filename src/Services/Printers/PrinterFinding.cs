namespace AppDashboard.Services.Printers;

/// <summary>
/// What one scan found about the print system, one installed printer or one label port.
/// </summary>
public sealed class PrinterFinding
{
    /// <param name="displayName">The Windows printer name, or the label port.</param>
    /// <param name="headline">One sentence saying what is wrong, or that all is well.</param>
    /// <param name="detail">What the finding is about: the port, or where a label port prints.</param>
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

    /// <summary>
    /// A label port whose matched Windows printer is itself offline or in error, so the trouble
    /// is the device's rather than the port's.
    /// </summary>
    public bool IsDeviceProblem { get; init; }

    /// <summary>The Windows printer name, or the label port.</summary>
    public string Key => Prs?.PortLabel ?? DisplayName;

    /// <summary>Any state but Ok, and an advisory error too.</summary>
    public bool NeedsAttention => State != PrinterState.Ok || Advisory;
}
