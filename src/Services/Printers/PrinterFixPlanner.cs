/*
 * Turns one printer finding into a fix plan. Findings about the print system go straight to the
 * spooler planner. Otherwise the matching Windows printer is looked up (through PrinterDoctor when
 * the finding carries a printer record, else by name) and the finding's state picks a Plan*
 * method. Each Plan* method returns either a runnable plan, whose FixDescriptor names the fix kind
 * and its target, or a guidance-only plan from GuidedOnly that has no descriptor and has auto-fix
 * turned off. A plan is runnable only when it has something concrete to act on: a matched printer,
 * a UNC path, an address whose driver is installed, or the spooler itself.
 */
using System.Collections.Generic;
using System.Linq;

using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers;

/// <summary>
/// Turns one <see cref="PrinterFinding"/> into the concrete <see cref="FixPlan"/> Concierge can
/// offer to run. Besides reading the print system's state and the address Windows last saw for a
/// discovered printer, it only maps the finding to a plan.
///
/// <para>A plan is offered to run automatically only where there is a definite target to act on;
/// otherwise it carries guided steps alone.</para>
///
/// <para>When a printer's address is corrected (via <see cref="FixInput"/>), <b>only that printer</b>
/// moves. Other printers sharing its port are named in the plan but not changed.</para>
/// </summary>
public static class PrinterFixPlanner
{
    /// <summary>Builds the plan for one finding, or a plan that only names the situation.</summary>
    /// <param name="finding">The situation to fix.</param>
    /// <param name="inventory">Every printer Windows knows about, for matching.</param>
    /// <param name="drivers">The printer drivers installed on this PC, in no particular order.</param>
    public static FixPlan Plan(PrinterFinding finding, IReadOnlyList<InstalledPrinter> inventory,
        IReadOnlyList<string> drivers)
    {
        // Print-system findings are about the spooler, not one printer, so they skip printer
        // matching entirely.
        if (finding.IsPrintSystem)
            return PlanPrintSystem(finding);

        // The printer record is null when the finding did not come from one, e.g. a finding about
        // an installed printer that is not in the record list.
        var prs = finding.Prs;
        // With a record, matching is left to PrinterDoctor. Without one, the finding's key is
        // compared to each Windows printer name, ignoring case, and the first hit wins. The result
        // is null when nothing matches, and every planner below handles that null.
        var match = prs is not null
            ? PrinterDoctor.FindMatch(prs, inventory)
            : inventory.FirstOrDefault(p =>
                string.Equals(p.Name, finding.Key, System.StringComparison.OrdinalIgnoreCase));

        // Any state not listed, including a healthy one, falls through to a guidance-only plan
        // that says no action is needed.
        return finding.State switch
        {
            PrinterState.Offline => PlanOffline(finding, match),
            PrinterState.Error => PlanError(finding, match),
            PrinterState.Unreachable => PlanUnreachable(finding, match, prs, inventory),
            PrinterState.NotInstalled => PlanNotInstalled(finding, prs, drivers),
            PrinterState.Unknown => PlanUnknown(finding),
            _ => GuidedOnly(finding, "This printer looks healthy.", new[] { "No action is needed." }),
        };
    }

    // --- Individual situations ------------------------------------------------

    /// <summary>
    /// Remove and re-add the shared connection once. The printer's driver is left as it is.
    /// </summary>
    private static FixPlan PlanSharedConnectionRefresh(PrinterFinding f, InstalledPrinter match)
    {
        // For a shared printer the Windows name is the UNC path itself, so it is used directly as
        // the target to reconnect.
        var unc = match.Name;
        // For example, "\\printhost\Office" yields "printhost", which is named in the checks and
        // steps below.
        var host = UncHost(unc);

        // Offered to run at once (not guided first). The descriptor carries only the UNC path, so
        // only the connection is rebuilt and the driver is not touched.
        return new FixPlan(
            Title: $"Reconnect {unc}",
            Problem: $"{f.Headline} It is shared from {host}, so this PC's own link to it is the part worth rebuilding first.",
            PreviewSteps: new[]
            {
                $"Check that {host} is reachable, and stop if it is not.",
                $"Disconnect {unc} from this PC, then connect to it again.",
                "Confirm the printer is back.",
                "The printer's driver is not changed. If the driver itself is at fault, that is a separate job for your IT contact.",
            },
            GuidedSteps: new[]
            {
                "Open Settings, then Printers & scanners.",
                $"Select {unc} and choose Remove.",
                $"Choose Add device, then find the printer shared from {host} and add it back.",
                "If Windows asks for an administrator to install the driver, this PC restricts that, and your IT contact will need to do it.",
            },
            AutoFixAvailable: true,
            LeadWithGuided: false,
            Descriptor: new FixDescriptor { Kind = FixKind.PrinterRefreshSharedConnection, Printer = new PrinterFixArgs { Unc = unc } },
            Input: null, AutoFixButtonText: "Reconnect this printer");
    }

    /// <summary>
    /// Reads the spooler's current state to choose between a guided plan and a runnable one.
    /// </summary>
    private static FixPlan PlanPrintSystem(PrinterFinding f)
    {
        // Read once, when the plan is built. The plan is not re-checked if the service changes
        // before the user acts on it.
        var state = PrintSystem.Read();
        // A disabled spooler cannot be started by the start fix, so no runnable plan is offered
        // and the user is sent to IT instead.
        if (state == SpoolerState.Disabled)
        {
            // The problem text is the finding's own headline, passed through unchanged.
            return GuidedOnly(f, f.Headline, new[]
            {
                "The Windows print system has been turned off on this PC, so it cannot be started until that is changed back.",
                "This is a Windows setting rather than a printer one, so it is worth passing to your IT contact.",
                "Once it is set back to Automatic and started, run this check again.",
            });
        }

        // Every other spooler state gets the start-spooler fix. Its descriptor holds an empty
        // printer argument, since the fix targets no particular printer.
        return new FixPlan(
            Title: "Start the Windows print system",
            Problem: f.Headline,
            PreviewSteps: new[]
            {
                "Start the Windows print system (the Print Spooler service).",
                "Confirm it stays running, then check your printers again.",
            },
            GuidedSteps: new[]
            {
                "Press the Windows key, type Services, and open it.",
                "Find Print Spooler in the list, right-click it, and choose Start.",
                "If it will not start, or stops again on its own, the PC needs a restart.",
            },
            AutoFixAvailable: true,
            LeadWithGuided: false,
            Descriptor: new FixDescriptor { Kind = FixKind.PrinterStartSpooler, Printer = new PrinterFixArgs() },
            Input: null, AutoFixButtonText: "Start the print system");
    }

    /// <summary>
    /// An offline finding gets one of three plans: guidance when nothing matched, a connection
    /// rebuild or a power check when Windows has not marked the queue offline, or the
    /// resume-offline fix when it has.
    /// </summary>
    private static FixPlan PlanOffline(PrinterFinding f, InstalledPrinter? match)
    {
        // Falls back to the finding's display name so the guided text still names something when
        // no Windows printer matched.
        var name = match?.Name ?? f.DisplayName;

        // No Windows printer matched, so there is nothing to act on - guidance only.
        if (match is null)
        {
            // Both steps are conditional ("if it is missing… if it is present…"), because without
            // a match it is not known which case applies.
            return GuidedOnly(f, f.Headline, new[]
            {
                $"Open Settings, then Printers & scanners, and check whether {name} is listed.",
                $"If it is missing, re-add it; if it is present, open its queue and clear \"Use Printer Offline\".",
            });
        }

        // Here the queue was not set to "Use Printer Offline", so clearing that setting would
        // change nothing. The offline report came from the printer or from the spooler's status
        // instead.
        if (!match.WorkOffline)
        {
            // A shared printer gets its connection rebuilt; anything else is likely powered off
            // or off the network.
            if (PrinterOps.IsValidUnc(match.Name))
            {
                // A valid UNC name means a shared printer, so rebuilding this PC's connection is
                // the runnable step.
                return PlanSharedConnectionRefresh(f, match);
            }

            // A local or TCP/IP printer that reports itself offline is a physical or network
            // matter, so only steps for a person are given.
            return GuidedOnly(f, f.Headline, new[]
            {
                $"{name} is reporting itself offline, so it is likely powered off or off the network.",
                "Check that the printer is powered on and shows Ready on its screen.",
                "Turn it off, wait about ten seconds, and turn it back on, then run the printer scan again.",
            });
        }

        // Reached only when WorkOffline is set, which is exactly the setting the resume-offline
        // fix clears, so the plan is offered to run at once.
        return new FixPlan(
            Title: $"Bring {name} back online",
            Problem: f.Headline,
            PreviewSteps: new[]
            {
                $"Clear the \"Use Printer Offline\" setting on {name} in Windows.",
                "Confirm Windows shows the printer as online again.",
            },
            GuidedSteps: new[]
            {
                "Open Settings, then Printers & scanners.",
                $"Select {name}, then choose \"Open queue\".",
                "Open the Printer menu and clear the check next to \"Use Printer Offline\".",
                "Send a test page to confirm it prints.",
            },
            AutoFixAvailable: true,
            LeadWithGuided: false,
            Descriptor: new FixDescriptor
            {
                Kind = FixKind.PrinterResumeOffline,
                Printer = new PrinterFixArgs { PrinterName = name },
            },
            Input: null, AutoFixButtonText: "Let Concierge fix it");
    }

    /// <summary>
    /// Only a paper jam gets a runnable plan (a queue clear plus spooler restart); every other
    /// error state gets guidance alone.
    /// </summary>
    private static FixPlan PlanError(PrinterFinding f, InstalledPrinter? match)
    {
        // Same fallback as PlanOffline: the printer's Windows name when matched, otherwise the
        // finding's display name.
        var name = match?.Name ?? f.DisplayName;
        // With no match the error state is 0. That is not 8, so it takes the guided branch and
        // gets PhysicalRemedy's generic advice.
        var errorState = match?.DetectedErrorState ?? 0;

        // Only a jam (8) gets a queue reset, since a cleared jam can leave the queue stuck. Every
        // other state is a physical fault, so it gets guidance alone.
        if (errorState != 8)
        {
            // withQueueHint is false here because this plan has no "Clear the print queue" button
            // for the hint to point at.
            return GuidedOnly(f, f.Headline, PhysicalRemedy(errorState, name, withQueueHint: false));
        }

        // The descriptor names the printer, but the preview warns that the clear empties jobs on
        // every printer on the PC.
        var descriptor = new FixDescriptor
        {
            Kind = FixKind.PrinterClearQueueRestartSpooler,
            Printer = new PrinterFixArgs { PrinterName = name },
        };

        // LeadWithGuided is true: the jam has to be cleared by hand first, and the queue clear is
        // only the follow-up if printing stays stuck.
        return new FixPlan(
            Title: $"Get {name} printing again",
            Problem: f.Headline,
            PreviewSteps: new[]
            {
                "Stop the Windows print system, remove any waiting print jobs, and start it again.",
                "This clears documents waiting on every printer on this PC; they will need to be sent again.",
                "Clear the jam first: this does not fix the printer, it only clears a queue left stuck behind one.",
            },
            GuidedSteps: PhysicalRemedy(errorState, name, withQueueHint: true),
            AutoFixAvailable: true,
            LeadWithGuided: true,
            Descriptor: descriptor,
            Input: null, AutoFixButtonText: "Clear the print queue");
    }

    /// <summary>
    /// What to tell someone to do about a detected error state.
    /// </summary>
    private static string[] PhysicalRemedy(uint errorState, string name, bool withQueueHint)
    {
        // The hint names the runnable button only when the caller's plan actually has one;
        // otherwise it suggests a restart or getting help.
        var queueHint = withQueueHint
            ? "If printing stays stuck after that, use \"Clear the print queue\" above."
            : "If printing stays stuck after that, restart the computer, or call for help.";

        // The codes follow InstalledPrinter.HasError. States 3 and 5 are advisory, so they get no
        // queue hint. States 4, 6, 8 and any unlisted value (such as 0 from an unmatched printer)
        // do get it.
        return errorState switch
        {
            3 => new[] // low paper
            {
                $"Add paper to {name}'s tray when convenient.",
                "It is still printing; this is a heads-up, not a stoppage.",
            },
            4 => new[] // no paper
            {
                $"Add paper to {name}'s tray.",
                "Printing resumes on its own once paper is loaded, and the waiting jobs will print.",
                queueHint,
            },
            5 => new[] // low toner
            {
                "Replace or reseat the toner or ink cartridge when convenient.",
                "It is still printing; this is a heads-up, not a stoppage.",
            },
            6 => new[] // no toner
            {
                "Replace the toner or ink cartridge.",
                "Printing resumes on its own once the cartridge is ready, and the waiting jobs will print.",
                queueHint,
            },
            7 => new[] // door open
            {
                "Close all of the printer's doors and covers.",
                "Printing resumes on its own once everything is closed.",
            },
            8 => new[] // jammed
            {
                "Clear the paper jam, then close all covers.",
                "Check the printer's screen in case pages are still being cleared.",
                queueHint,
            },
            10 => new[] // service requested
            {
                "Check the printer's screen for a service message or error code.",
                "Follow the on-screen instruction, or contact the printer's support with that code.",
            },
            11 => new[] // output bin full
            {
                "Remove the printed pages from the output tray.",
                "Printing resumes on its own once the tray is clear.",
            },
            _ => new[]
            {
                "Check the printer's screen for what it needs (paper, toner, a closed cover).",
                queueHint,
            },
        };
    }

    /// <summary>
    /// A printer on a discovered (WSD) connection. The fix is to give it a direct connection at
    /// the address the printer shows on its own screen, rather than at one Windows remembers.
    /// </summary>
    private static FixPlan PlanWsdConversion(PrinterFinding f, InstalledPrinter match)
    {
        // The last address Windows saw, used only to seed the input and shown as possibly out of
        // date - never taken as the printer's actual address.
        var lastSeen = WsdPrinter.GuessDeviceAddress(match.Name);

        // The preview promises that name, driver and default status are kept, and that the old
        // discovered port stays, so other users of it are not affected.
        var details = new List<string>
        {
            $"Create a direct connection to {match.Name} at the address you enter.",
            $"Move {match.Name} onto it, keeping its name, its driver and whether it is the default printer.",
            $"Confirm the printer responds at that address.",
            "The old discovered connection is left in place, so nothing else that uses it is disturbed.",
        };

        // The user is told to read the address from the printer's own screen, because the
        // remembered one is only a hint.
        var steps = new List<string>
        {
            "Check that the printer is powered on and its screen shows Ready.",
            "On the printer's screen, find its IP address, usually under Network, Wireless, or a Reports menu.",
            "Enter that address below. Read it off the printer rather than trusting what Windows remembers.",
        };
        // The "last seen" step is added only when Windows recorded an address. With none, the
        // input's placeholder is empty too.
        if (lastSeen is not null)
            steps.Add($"Windows last saw this printer at {lastSeen}. That may be out of date, so check it against the printer's screen before using it.");

        // PreviousHostAddress is null because a discovered port has no fixed address to note or
        // restore. The typed IP address is the only target.
        return new FixPlan(
            Title: $"Give {match.Name} a direct connection",
            Problem: $"{f.Headline} It was found automatically on the network rather than set to a fixed address, so it stops working whenever that discovery does.",
            PreviewSteps: details,
            GuidedSteps: steps,
            AutoFixAvailable: true,
            LeadWithGuided: true,
            Descriptor: new FixDescriptor
            {
                Kind = FixKind.PrinterCorrectTcpPortAddress,
                Printer = new PrinterFixArgs
                {
                    PrinterName = match.Name,
                    PortName = match.PortName,
                    PreviousHostAddress = null,
                },
            },
            Input: new FixInput(
                Prompt: "Printer's on-screen IP address",
                Placeholder: lastSeen ?? "",
                Kind: FixInputKind.Ip,
                PlaceholderLabel: "Windows last saw it at:"),
            AutoFixButtonText: "Use this address");
    }

    /// <summary>
    /// Handles a matched printer that cannot be reached. A discovered port is converted to a direct
    /// one. A TCP/IP port gets an address-correction plan that changes only this printer. Anything
    /// else gets power and network guidance.
    /// </summary>
    private static FixPlan PlanUnreachable(PrinterFinding f, InstalledPrinter? match,
        PrsPrinter? prs, IReadOnlyList<InstalledPrinter> inventory)
    {
        // A discovered connection is converted to a direct one, so it is handled before the
        // ordinary address correction below.
        if (match is not null && WsdPrinter.IsWsdPort(match.PortName))
            return PlanWsdConversion(f, match);

        // Set by both branches: the port's address for a TCP/IP match, otherwise the record's IP,
        // its UNC path, or the finding's detail text.
        string target;

        // IsTcpIp means the port has a non-empty host address, so the matched printer has a real
        // address to compare the new one against.
        if (match is not null && match.IsTcpIp)
        {
            // Keeps the address being replaced, so the preview and guided steps can quote it when
            // it was read from the port.
            target = match.HostAddress ?? "(unknown)";

            // PreviousHostAddress records the current address so that the change can be undone, as
            // the preview step promises.
            var action = new FixDescriptor
            {
                Kind = FixKind.PrinterCorrectTcpPortAddress,
                Printer = new PrinterFixArgs
                {
                    PrinterName = match.Name,
                    PortName = match.PortName,
                    PreviousHostAddress = match.HostAddress,
                },
            };

            // Other printers on this same port, named so the user sees they are left alone.
            var sharing = inventory
                .Where(p => string.Equals(p.PortName, match.PortName, System.StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(p.Name, match.Name, System.StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name)
                .ToList();

            // When the address was inferred rather than read from the port, it is not quoted.
            // Showing it could mislead the user into thinking it is confirmed.
            var doing = new List<string>
            {
                match.HostAddressInferred
                    ? "Note the address this printer currently uses, so it can be put back if needed."
                    : $"Note the address this printer currently uses ({target}), so it can be put back if needed.",
                $"Point {match.Name} at the address you enter, reusing a matching port or creating one.",
                "Confirm the printer responds at the new address.",
            };
            // Lists the other printers whose PortName matches (ignoring case) but whose Name
            // differs. For example, with two others on the same port, the text reads "The 2 other
            // printer(s) sharing its port (A, B) are left alone."
            if (sharing.Count > 0)
                doing.Add($"Only {match.Name} moves. The {sharing.Count} other printer(s) sharing its port " +
                          $"({string.Join(", ", sharing)}) are left alone.");
            else
                doing.Add("Only this printer is changed.");

            // Guided first, because the fix needs the address the user reads from the printer's
            // screen.
            return new FixPlan(
                Title: $"Reconnect {match.Name}",
                Problem: f.Headline,
                PreviewSteps: doing,
                GuidedSteps: new[]
                {
                    "Check that the printer is powered on and its screen shows Ready.",
                    "Turn the printer off, wait about ten seconds, and turn it back on.",
                    "On the printer's screen, find its IP address (often under Network or Wi-Fi settings).",
                    match.HostAddressInferred
                        ? "Enter that address below and let Concierge update Windows."
                        : $"If that address is different from {target}, enter it below and let Concierge update Windows.",
                },
                AutoFixAvailable: true,
                LeadWithGuided: true,
                Descriptor: action,
                // Seed the current address, or leave the field empty when that address was inferred.
                Input: new FixInput(
                    Prompt: "Printer's on-screen IP address",
                    Placeholder: match.HostAddressInferred ? "" : target,
                    Kind: FixInputKind.Ip,
                    PlaceholderLabel: "Current address:"),
                AutoFixButtonText: "Update the printer's address");
        }

        // No TCP/IP match, so no port to correct. The text names the record's IP, else its UNC
        // path, else the finding's detail.
        target = prs?.Ip ?? prs?.Unc ?? f.Detail;
        // Guidance only: there is nothing concrete to point a fix at.
        return GuidedOnly(f, f.Headline, new[]
        {
            $"Check that {target} is powered on and connected to the network.",
            "Turn the printer (or its host PC) off, wait about ten seconds, and turn it back on.",
            "Confirm it shows Ready, then run the printer scan again from the dashboard.",
        });
    }

    /// <summary>
    /// Plans adding a missing printer from its record. A TCP/IP printer needs an IP and an
    /// installed driver to be added automatically. A shared printer needs a UNC path. Anything else
    /// gets install guidance.
    /// </summary>
    private static FixPlan PlanNotInstalled(PrinterFinding f, PrsPrinter? prs, IReadOnlyList<string> drivers)
    {
        // Without a record there is no address, path or model to build from, so only a generic
        // re-add step is given.
        if (prs is null)
        {
            // A single step, since nothing is known beyond the finding itself.
            return GuidedOnly(f, f.Headline, new[]
            {
                "Re-add this printer from Settings, then Printers & scanners.",
            });
        }

        // Each case's guard sends a TCP/IP printer with a blank IP, or a shared one (by host or IP)
        // with a blank UNC, to the default guidance.
        switch (prs.Kind)
        {
            // --- Direct TCP/IP printer at a fixed address: added on a Standard TCP/IP port when
            //     its driver is already installed. ---
            case PrinterConnectionKind.TcpIp when !string.IsNullOrWhiteSpace(prs.Ip):
            {
                // The record's model doubles as the driver name. For example, " ZD420 " becomes
                // "ZD420", and a null model becomes "".
                var driver = prs.Model?.Trim() ?? "";
                var displayName = driver.Length > 0 ? driver : $"Label printer {prs.Ip}";

                // The driver must equal an installed driver name exactly, ignoring case. A partial
                // or differently worded name does not count, and an empty model never matches.
                var hasDriver = driver.Length > 0
                                && drivers.Any(d => string.Equals(d, driver, System.StringComparison.OrdinalIgnoreCase));

                // These steps are shared by the guided-only plan and the runnable one. The first
                // step says either that the driver is present or that it must be installed.
                var steps = new[]
                {
                    hasDriver
                        ? $"The \"{driver}\" driver is already installed on this PC."
                        : $"Install {(driver.Length > 0 ? $"the \"{driver}\" driver" : "the label printer's driver")} (from the manufacturer or your usual source).",
                    "Open Settings, then Printers & scanners, and choose \"Add device\".",
                    $"Add a printer using a Standard TCP/IP Port pointed at {prs.Ip}.",
                    "Select the matching driver and finish the wizard.",
                };

                // Adding the printer needs its driver already on the PC, so without one the plan
                // stays guided.
                if (!hasDriver)
                {
                    // Guided because the driver has to be installed from outside first.
                    return GuidedOnly(f, f.Headline, steps);
                }

                // In this path the driver is non-empty, so displayName equals the driver name and
                // the new printer is named after its driver.
                var descriptor = new FixDescriptor
                {
                    Kind = FixKind.PrinterAddTcpIp,
                    Printer = new PrinterFixArgs
                    {
                        PrinterName = displayName,
                        DriverName = driver,
                        HostAddress = prs.Ip,
                    },
                };

                // Offered to run at once (not guided first). The preview assumes the raw port 9100
                // when creating the TCP/IP port.
                return new FixPlan(
                    Title: $"Add {displayName}",
                    Problem: f.Headline,
                    PreviewSteps: new[]
                    {
                        $"Create a Standard TCP/IP port for {prs.Ip} (port 9100) if one does not exist.",
                        $"Add a printer named \"{displayName}\" on that port using the \"{driver}\" driver.",
                    },
                    GuidedSteps: steps,
                    AutoFixAvailable: true,
                    LeadWithGuided: false,
                    Descriptor: descriptor,
                    Input: null, AutoFixButtonText: "Add this printer");
            }

            // --- Shared printer: reconnect using its UNC path. ---
            case PrinterConnectionKind.UncHost or PrinterConnectionKind.UncIp
                when !string.IsNullOrWhiteSpace(prs.Unc):
            {
                // The case guard already rejected a blank UNC, so the null-forgiving operator
                // holds here.
                var unc = prs.Unc!;
                // The host is shown in the guided step, so the user can check that the sharing PC
                // is on.
                var host = UncHost(unc);

                // Only the UNC path is passed, since the preview says Windows fetches the driver
                // from the host.
                var descriptor = new FixDescriptor
                {
                    Kind = FixKind.PrinterAddUnc,
                    Printer = new PrinterFixArgs { Unc = unc },
                };

                // Runnable without a driver check, unlike the TCP/IP case, because the driver
                // comes from the sharing host.
                return new FixPlan(
                    Title: $"Reconnect {unc}",
                    Problem: f.Headline,
                    PreviewSteps: new[]
                    {
                        $"Reconnect the shared printer {unc}.",
                        "Windows pulls the driver from the host, so nothing needs to be installed here first.",
                    },
                    GuidedSteps: new[]
                    {
                        $"Make sure the host PC ({host}) is turned on and sharing the printer.",
                        $"Press Windows+R, type the share name below, and press Enter to connect:",
                        $"    {unc}",
                        "If Windows asks, allow it to install the printer.",
                    },
                    AutoFixAvailable: true,
                    LeadWithGuided: false,
                    Descriptor: descriptor,
                    Input: null, AutoFixButtonText: "Reconnect this printer");
            }

            // --- Nothing to build from automatically. ---
            default:
            {
                // Quotes the model when there is one, otherwise falls back to "the label printer".
                var model = string.IsNullOrWhiteSpace(prs.Model) ? "the label printer" : $"\"{prs.Model}\"";
                // Covers TCP/IP records with a blank IP, shared ones with a blank UNC path, and
                // every other connection kind.
                return GuidedOnly(f, f.Headline, new[]
                {
                    $"Install {model} in Windows (Settings, then Printers & scanners, then Add device).",
                    "Once it is installed, run the printer scan again from the dashboard.",
                });
            }
        }
    }

    /// <summary>
    /// An Unknown finding gets steps for setting a default printer and stopping Windows from
    /// changing it. No printer match is used.
    /// </summary>
    private static FixPlan PlanUnknown(PrinterFinding f)
    {
        // Guidance only: steps for keeping the default printer in place.
        return GuidedOnly(f, f.Headline, new[]
        {
            "Open Settings, then Printers & scanners.",
            "If \"Let Windows manage my default printer\" is on, turn it off so the default stays put.",
            "Select the printer you want, then choose \"Set as default\".",
        });
    }

    /// <summary>
    /// Builds the no-action plan used throughout. There is no preview or descriptor, auto-fix is
    /// off, and the title uses the finding's display name rather than any matched printer's name.
    /// </summary>
    private static FixPlan GuidedOnly(PrinterFinding f, string problem, IReadOnlyList<string> steps)
    {
        // Nothing to run from here: the plan names the problem and lists the steps for a person.
        return new FixPlan(
            Title: $"Troubleshoot {f.DisplayName}",
            Problem: problem,
            PreviewSteps: System.Array.Empty<string>(),
            GuidedSteps: steps,
            AutoFixAvailable: false,
            LeadWithGuided: true,
            Descriptor: null,
            Input: null, AutoFixButtonText: "Let Concierge fix it");
    }

    /// <summary>
    /// Takes the host part of a UNC path. For example, "\\server\queue" becomes "server", and
    /// "\\server" becomes "server".
    /// </summary>
    private static string UncHost(string unc)
    {
        // Strips the leading backslashes, so "\\server\queue" becomes "server\queue".
        var trimmed = unc.TrimStart('\\');
        // After trimming, the first backslash cannot be at index 0. So sep > 0 below just means a
        // separator was found, here at index 6.
        var sep = trimmed.IndexOf('\\');
        // With no further backslash the whole trimmed string is the host. An empty input gives "".
        return sep > 0 ? trimmed[..sep] : trimmed;
    }
}
