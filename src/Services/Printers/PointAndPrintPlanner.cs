namespace AppDashboard.Services.Printers;

using System.Collections.Generic;
using System.Linq;
using AppDashboard.Services.Troubleshooting;

/// <summary>
/// Turns a <see cref="PointAndPrintPolicy"/> into the same <see cref="FixPlan"/> shape as the
/// spooler and log-on-service repairs, so the existing plan window and Copy-as-issue-text path
/// carry it without a second UI.
///
/// There are no prescriptive steps here on purpose. For most printer problems the right shape is
/// "write a number to the registry and restart the spooler". For this one it inverts: every line
/// Concierge could print would be advice to weaken the setting, and the 2021 updates exist because
/// that number being 0 is what let a printer driver run its code in this session. So the branches
/// narrate what was found and give the command for both directions - putting it back and taking
/// it off - leaving the decision where it belongs.
/// </summary>
public static class PointAndPrintPlanner
{
    /// <summary>
    /// Driver installation from another PC is restricted to administrators, so the connection is
    /// refused for an ordinary user. Concierge does not change this; the plan explains it and
    /// shows the commands for both directions.
    /// </summary>
    public static FixPlan DriverInstallRestricted(PointAndPrintPolicy policy)
    {
        // The Name and Value in this setting are only quoted when the restriction was written on
        // this PC; when it is the Windows default they may be absent, so the text switches on
        // RestrictionIsWindowsDefault rather than printing a null.
        var setting = policy.DriverInstall;
        var why = $"Only an administrator can install a printer driver that comes from another PC. "
            + $"Connecting to a printer shared from another machine has to install that machine's driver, "
            + $"so it is refused for anyone signed in as an ordinary user. "
            + (policy.RestrictionIsWindowsDefault
                ? $"Nothing on this PC is set to do that. It is what Windows itself has done since the August 2021 updates, and a missing setting here means restricted rather than open."
                : $"{setting.Name} is set to {setting.Value} on this PC.")
            + $" Concierge reads this and does not change it: it is the fix for a remote code execution bug, so it is a decision rather than a button.";

        // Steps run from least to most invasive: check the sharing PC, preinstall the driver, use
        // the compatibility driver, add under the right account. Turning the restriction off comes
        // last, and its undo command comes straight after it so the two are never separated.
        return FixPlan.Guided("Only administrators can install printer drivers here", why, new[]
        {
            $"Start at the PC with the printer plugged into it. Check it is switched on, signed in and still sharing the printer. A shared printer goes unreachable when that PC sleeps or nobody is signed in.",

            $"On this PC, have an administrator install the printer's driver first, from the manufacturer's download rather than from the share. Once the driver is already here, connecting to the share does not have to install one, and it goes through normally.",

            $"If the printer has no driver worth installing, share it from the other PC using the Microsoft enhanced Point and Print compatibility driver instead. Every Windows PC already has that one, so no PC connecting to the share has to install anything.",

            $"Then add the printer here while signed in as the person who will actually use it, not as the administrator. A printer added under an administrator account lands in that account's profile and is not there when the pharmacy tech signs in.",

            "Last resort, and a call for your IT contact rather than for the counter. " +
            $"Switching the restriction off lets anyone signed in here install a printer driver from another PC, which is the hole the 2021 updates closed. From an elevated command prompt:\n{setting.SetCommand(0)}",
            $"Undo it, and restart the PC afterwards:\n{setting.ClearCommand}",
            $"Deleting the value puts it back to how it was, where writing the other number would leave a setting behind that nobody chose. At a site with domain policy, expect the policy to overwrite either one at the next refresh.",
        });
    }

    /// <summary>
    /// One or more settings have been moved off the Windows default on this PC. Each command
    /// that would put it back is shown, followed by a test page as the check that printing works.
    /// </summary>
    public static FixPlan MitigationWeakened(PointAndPrintPolicy policy)
    {
        // Weakened drives the heading, the summary and one step per setting, so an empty list
        // would still produce a plan whose summary opens with a blank name list. Callers are
        // expected to use this plan only when at least one setting is weakened.
        var weak = policy.Weakened;
        var names = string.Join(", ", weak.Select(s => s.Name));

        // These two steps come before any per-setting command on purpose. Putting the setting back
        // before a local driver is installed makes the shared printer stop connecting.
        var steps = new List<string>
        {
            $"Nothing is broken by this on its own. It is worth putting back because the PC holds patient data and this is the setting that stopped a printer driver being used to run code on it.",
            $"Set up the replacement first, or the printer stops working the moment you put this back: have an administrator install the printer's driver on this PC, so connecting to the share no longer needs to install one.",
        };

        // A null Value is shown as "absent" rather than as an empty string. The command offered is
        // always ClearCommand, never SetCommand: deleting the value returns it to the Windows
        // default instead of pinning a number nobody chose.
        steps.AddRange(weak.Select(s =>
            $"{s.Name} is {(s.Value is null ? "absent" : s.Value.ToString())} at {s.Key}.\n{s.Meaning}\n" +
            $"Put it back from an elevated command prompt:\n{s.ClearCommand}"));

        // The restart stays last so it covers every value cleared above in one go.
        steps.Add("Restart this PC afterwards, then print a test page before anyone needs it.");

        // The singular or plural wording follows weak.Count: one setting reads "has" and "it is",
        // two or more read "have" and "each one is".
        return FixPlan.Guided("A printer security setting is switched off on this PC", names +
            $" {(weak.Count == 1 ? "has" : "have")} been changed on this PC. " +
            $"That puts it back to the behaviour the 2021 PrintNightmare updates were issued to stop, on a machine that holds patient data. " +
            $"What {(weak.Count == 1 ? "it is" : "each one is")} set to, and how to put it back, is below.", steps);
    }

    /// <summary>
    /// These settings come from domain policy, so only names and read commands are shown. No set or
    /// clear command is offered, because a local write would last only until the next policy
    /// refresh.
    /// </summary>
    public static FixPlan BlockedByPolicy(PointAndPrintPolicy policy)
    {
        // The summary joins each blocking setting's Meaning with spaces. If nothing is blocking,
        // it ends at the first sentence and the name list in the steps is empty.
        var blocking = policy.Blocking;

        return FixPlan.Guided("A Windows policy on this PC is refusing shared printers", "This PC is set to refuse the printer before it gets as far as the driver. " +
            string.Join(" ", blocking.Select(s => s.Meaning)), new[]
        {
            $"Settings like these are usually pushed by domain policy rather than set on the machine, so changing them here would last until the next policy refresh and no longer. Concierge does not change them at all.",

            $"Take the value names to whoever manages the domain policy: {string.Join(", ", blocking.Select(s => s.Name))}.",

            $"The common one at a pharmacy is InForest, which refuses any printer shared from a PC that is not in the domain. A USB printer shared off a workgroup workstation is exactly that, so the policy has to make room for it or the printer has to move.",

            $"To read the current values yourself:\n{string.Join("\n", blocking.Select(s => s.ReadCommand))}",
        });
    }

    /// <summary>
    /// The explanation for the error numbers, one step per catalog entry.
    /// </summary>
    public static FixPlan ErrorCodes() =>
        FixPlan.Guided(
            "What the number in the error means",
            $"When a printer shared from another PC will not connect, Windows shows almost the same sentence every time "
            + $"and changes only the number. The number is the part that matters: it is what separates a problem on this PC "
            + $"from a problem on the PC sharing the printer.",
            PrintErrorCatalog.All.Select(e => e.AsStep).ToList(),
            isReference: true);

    /// <summary>
    /// The plan for "the point-and-print settings could not be read". It says almost nothing
    /// about the settings themselves, because nothing was read, and points to the log tag that
    /// holds the reason.
    /// </summary>
    public static FixPlan CouldNotRead() =>
        FixPlan.Guided(
            "Concierge could not read this PC's printer sharing rules",
            $"Windows refused the read, so Concierge cannot say whether this PC restricts printer driver installation. "
            + $"That is not the same as saying nothing is set, and it is not safe to act as though it were.",
            new[]
            {
                $"Pass this to your IT contact. It usually means the registry permissions on this PC have been changed, which is worth knowing about on its own.",
                $"To read the values by hand from an elevated command prompt: reg query \"{PointAndPrintPolicy.Keys.Display(PointAndPrintPolicy.Keys.PointAndPrint)}\"",
                $"Concierge's own log has the reason Windows gave, tagged PointAndPrint. Right-click the Concierge icon by the clock and choose View logs.",
            });
}
