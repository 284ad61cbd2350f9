using System.Windows;
using System.Windows.Media;
using AppDashboard.Services.Printers;

namespace AppDashboard.ViewModels;

/// <summary>
/// One row of the printers or label-print section: the printer or port, its state in words and
/// colour, the label ports that print through it, and a Troubleshoot button.
/// </summary>
public sealed class PrinterRowViewModel : ObservableObject
{
    private readonly PrinterFinding _finding;

    /// <param name="affected">The label ports printing through this printer, when it needs attention.</param>
    public PrinterRowViewModel(PrinterFinding finding, Action<PrinterFinding> troubleshoot,
        IReadOnlyList<string>? affected)
    {
        _finding = finding;
        AffectedText = affected is { Count: > 0 } ? $"Used for label printing by {InWords(affected)}." : "";
        TroubleshootCommand = new RelayCommand(() => troubleshoot(finding));
    }

    public string Name => _finding.DisplayName;

    public string Headline => _finding.Headline;

    /// <summary>The finding's own short label when it has one, otherwise the state in words.</summary>
    public string StateLabel => _finding.ShortLabel ?? _finding.State switch
    {
        PrinterState.Ok => "Ready",
        PrinterState.NotInstalled => "Not installed",
        PrinterState.Offline => "Offline",
        PrinterState.Error => _finding.Advisory ? "Heads up" : "Error",
        PrinterState.Unreachable => "Not answering",
        _ => "Unknown",
    };

    /// <summary>Higher is more serious; rows are ordered by it. Not working 2, advisory 1, fine 0.</summary>
    public int Severity => !_finding.NeedsAttention ? 0 : _finding.Advisory ? 1 : 2;

    private Tone Tone => Severity switch
    {
        0 => Tone.Good,
        1 => Tone.Warn,
        _ => Tone.Crit,
    };

    public Brush Fill => Palette.Fill(Tone);
    public Brush Tint => Palette.Tint(Tone);
    public Brush Ink => Palette.Ink(Tone);

    /// <summary>The label ports printing through this printer, in words; empty when there are none.</summary>
    public string AffectedText { get; }

    public Visibility AffectedVisibility => AffectedText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public RelayCommand TroubleshootCommand { get; }

    /// <summary>The brushes are looked up on each read, so raising every property repaints the row.</summary>
    public void RaiseTheme() => RaiseAll();

    /// <summary>For example "Label 1", "Label 1 and Label 2", "Label 1, Label 2 and Report A".</summary>
    private static string InWords(IReadOnlyList<string> names) =>
        names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
}
