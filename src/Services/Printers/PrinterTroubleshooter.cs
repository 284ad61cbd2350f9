/*
 * Turns one printer scan into the troubleshooter's list of problems. When the scan carries a
 * print-system finding, that alone becomes one blocking problem and the printers are not examined.
 * Otherwise the installed printers and label ports that need attention become problems, and a
 * label port's device problem is dropped when its matched printer is already listed. One printer
 * and driver inventory is then taken and shared by every fix plan, and each plan is built only
 * when its delegate runs.
 */
using AppDashboard.Services.Platform;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers
{
    /// <summary>
    /// The troubleshooter for printers: the print system first, then every installed printer and label port.
    /// </summary>
    public sealed class PrinterTroubleshooter : ITroubleshooter
    {
        /// <summary>
        /// This is called at the start of every DiagnoseAsync run, so its answer is read fresh each
        /// time.
        /// </summary>
        private readonly Func<bool> _crxActive;
        private readonly string _crxDir;

        public PrinterTroubleshooter(Func<bool> crxActive, string crxDir = @"C:\CRx")
        {
            _crxActive = crxActive;
            _crxDir = crxDir;
        }

        public string Id => "printers";
        public string Title => "A printer will not print";
        public string Blurb => "Checks every printer this PC knows about, and the label ports at pharmacy sites.";
        public string NothingFound => "Every printer on this PC is ready, and nothing is waiting in a queue that should not be.";

        public bool AppliesTo(MachineFacts facts) => true;

        public async Task<IReadOnlyList<Problem>> DiagnoseAsync(CancellationToken ct = default)
        {
            var scan = await PrinterMonitor.ScanAsync(_crxActive(), _crxDir, ct).ConfigureAwait(false);

            // A stopped print system is the one cause behind every printer, so it is the only problem reported.
            if (scan.PrintSystem != null)
            {
                // The plan gets empty inventories because none is taken on this path.
                var only = scan.PrintSystem;
                return new[]
                {
                    new Problem(only.DisplayName, only.Headline, ProblemSeverity.Blocking,
                        () => PrinterFixPlanner.Plan(only, Array.Empty<InstalledPrinter>(), Array.Empty<string>()))
                };
            }

            // Keys are compared ignoring case, matching how label ports are checked against
            // MatchedPrinter below.
            var brokenPrinters = scan.Installed
                .Where(f => f.NeedsAttention)
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A label port whose device problem is already reported against its printer is not reported again.
            var findings = scan.Installed
                .Where(f => f.NeedsAttention)
                .Concat(scan.LabelPrint.Where(f => f.NeedsAttention
                    && (!f.IsDeviceProblem || f.MatchedPrinter == null || !brokenPrinters.Contains(f.MatchedPrinter))))
                .ToList();

            // The snapshot runs off the calling thread, and every plan lambda below captures its
            // result.
            var inventory = await Task.Run<(IReadOnlyList<InstalledPrinter> Printers, IReadOnlyList<string> Drivers)>(
                () => (PrinterInventory.Snapshot(), PrinterInventory.InstalledDriverNames()), ct).ConfigureAwait(false);

            // Advisory maps to 0 and the order is descending, so blocking findings come first,
            // then by display name.
            return findings
                .OrderByDescending(f => f.Advisory ? 0 : 1)
                .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(f => new Problem(f.DisplayName, f.Headline,
                    f.Advisory ? ProblemSeverity.Advisory : ProblemSeverity.Blocking,
                    () => PrinterFixPlanner.Plan(f, inventory.Printers, inventory.Drivers)))
                .ToList();
        }
    }
}
