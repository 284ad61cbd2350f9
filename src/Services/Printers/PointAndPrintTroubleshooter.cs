/*
 * Works out whether this PC will let a printer shared from another PC connect. It reads the Point
 * and Print policy and takes a snapshot of the printers already connected from other PCs, then
 * turns each finding into a Problem whose fix plan comes from PointAndPrintPlanner. If the policy
 * read fails, it stops early with one blocking problem. Otherwise blocking, weakened and
 * driver-restriction findings are each checked on their own. Both paths end with the error-number
 * reference entry.
 */
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers;
/// <summary>
/// The "I can't connect to a shared printer" troubleshooter.
/// </summary>
/// <remarks>
/// <para>
/// Nothing here changes a policy. Every fix this page leads to is something an administrator
/// must do, so it is written out and left on screen rather than run from a progress bar.
/// </para>
/// </remarks>
public sealed class PointAndPrintTroubleshooter : ITroubleshooter
{
    public string Id => "point-and-print";
    public string Title => "I cannot connect to a printer shared from another PC";
    public string Blurb => "Reads the Windows printer-sharing rules that changed in 2021, and " +
                           "says what this PC will and will not let you install.";
    public string NothingFound => "This PC's printer sharing rules are all at their normal settings, " +
                          "and nothing about them would stop a printer shared from another PC connecting.";

    /// <summary>
    /// Offered on every machine; the facts are never looked at.
    /// </summary>
    public bool AppliesTo(Platform.MachineFacts facts) => true;

    /// <summary>
    /// The policy read and the printer snapshot run together on a thread-pool thread. Only shared
    /// connections are kept, and RestrictionDetail uses them to name drivers already installed.
    /// </summary>
    public async Task<IReadOnlyList<Problem>> DiagnoseAsync(CancellationToken ct = default)
    {
        (var policy, var shared) = await Task.Run(() =>
            (PointAndPrintPolicy.Read(),
             PrinterInventory.Snapshot().Where(p => p.IsSharedConnection).ToList()), ct).ConfigureAwait(false);

        var found = new List<Problem>();

        // None of the later checks can be trusted after a failed read. So only the failure and the
        // error-number entry are returned.
        if (policy.ReadFailed)
        {
            found.Add(new Problem(
                "This PC's printer sharing rules could not be read",
                "Windows refused the read, so Concierge cannot say how this PC is set.",
                ProblemSeverity.Blocking,
                PointAndPrintPlanner.CouldNotRead));
            found.Add(ErrorCodeEntry());
            return found;
        }

        if (policy.Blocking.Count > 0)
        {
            // The detail joins every blocking setting's Meaning with single spaces, so two
            // settings read as one paragraph.
            found.Add(new Problem(
                "A Windows policy here is refusing shared printers",
                string.Join(" ", policy.Blocking.Select(s => s.Meaning)),
                ProblemSeverity.Blocking,
                () => PointAndPrintPlanner.BlockedByPolicy(policy)));
        }

        // Reported as advisory, not blocking, with its own plan built from the same policy.
        if (policy.Weakened.Count > 0)
        {
            found.Add(new Problem(
                "A printer security setting is switched off on this PC",
                string.Join(" ", policy.Weakened.Select(s => s.Meaning)),
                ProblemSeverity.Advisory,
                () => PointAndPrintPlanner.MitigationWeakened(policy)));
        }

        if (policy.DriverInstallRestricted)
        {
            found.Add(new Problem(
                "Only administrators can install printer drivers here",
                RestrictionDetail(policy, shared),
                ProblemSeverity.Advisory,
                () => PointAndPrintPlanner.DriverInstallRestricted(policy)));
        }

        found.Add(ErrorCodeEntry());
        return found;
    }

    /// <summary>
    /// A new entry is built on each call and is always the last item in the list.
    /// </summary>
    private static Problem ErrorCodeEntry() => new(
        "Windows showed an error number",
        "0x00000709, 0x000003eb and 0x0000011b look almost identical on screen and mean different things. " +
        "Open this to match the one you have.",
        ProblemSeverity.Reference,
        PointAndPrintPlanner.ErrorCodes);

    private static string RestrictionDetail(PointAndPrintPolicy policy, IReadOnlyList<InstalledPrinter> shared)
    {
        // When the restriction comes only from the Windows default, the text explains that a
        // missing setting means restricted. Otherwise it quotes the setting's name and its actual
        // value.
        var setting = policy.RestrictionIsWindowsDefault
            ? $"Nothing on this PC is set to do that. Since the August 2021 Windows updates a " +
              $"missing setting means restricted, not open."
            : $"{PointAndPrintPolicy.Names.RestrictDriverInstallationToAdministrators} is set to {policy.DriverInstall.Value} here.";

        // For example, two printers named A and B give "It already has 2 connected (A, B), which
        // means those drivers are already here."
        var already = shared.Count switch
        {
            0 => "This PC has no printers connected from another PC at the moment.",
            1 => "It already has one connected: " + shared[0].Name + ", which means that printer's driver is already here.",
            _ => $"It already has {shared.Count} connected ({string.Join(", ", shared.Select(p => p.Name))}), " +
                 "which means those drivers are already here."
        };

        // The general rule comes first, then how this PC is set, then which drivers are already
        // present.
        return $"Connecting to a printer shared from another PC installs that PC's driver, and only an " +
               $"administrator may do that here. {setting} {already}";
    }
}
