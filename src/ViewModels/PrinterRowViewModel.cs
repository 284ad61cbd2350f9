using AppDashboard.Services.Printers;

namespace AppDashboard.ViewModels;

/// <summary>
/// One row of the printers or label-print section. Placeholder until the row is written.
/// </summary>
public sealed class PrinterRowViewModel : ObservableObject
{
    public PrinterRowViewModel(PrinterFinding finding, Action<PrinterFinding> troubleshoot,
        IReadOnlyList<string>? affected) => throw new NotImplementedException();

    /// <summary>Higher is more serious; rows are ordered by it.</summary>
    public int Severity => throw new NotImplementedException();
    public string Name => throw new NotImplementedException();

    public void RaiseTheme() => throw new NotImplementedException();
}
