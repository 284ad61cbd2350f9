using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using AppDashboard.Services.Platform;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.Printers
{
    /// <summary>
    /// The actual repair actions. Every method returns a <see cref="FixResult"/>.
    ///
    /// `dryRun` makes each action validate and report what it would do without changing anything.
    ///
    /// <list type="number">
    ///   <item>Resume offline   - clear WorkOffline         (Win32_Printer)</item>
    ///   <item>Clear queue      - stop Spooler, delete spool files, start it</item>
    ///   <item>Re-point to IP   - Set-Printer -PortName, ensure Add-PrinterPort</item>
    ///   <item>Add TCP/IP       - Add-PrinterPort + Add-Printer</item>
    ///   <item>Add shared (UNC) - Add-Printer -ConnectionName</item>
    ///   <item>Refresh        - Remove-Printer -Name UNC + Add-Printer -ConnectionName UNC</item>
    ///   <item>Start Spooler    - Start-Service</item>
    /// </list>
    /// </summary>
    public static class PrinterOps
    {
        private const int PsTimeoutMs     = 90_000;
        private const int SpoolerWaitMs   = 60_000;
        private const int ShareProbeMs    = 1_500;

        // ------------------------------------------------------------------ ResumeOffline

        internal static FixResult ResumeOffline(PrinterFixArgs args, bool dryRun)
        {
            string name = (args.PrinterName ?? "").Trim();
            if (name.Length == 0)
                return FixResult.Fail("No printer was specified.");

            var printer = FindPrinter(name);
            if (printer == null)
                return FixResult.Fail($"'{name}' is no longer installed on this PC.");

            if (!printer.IsOffline)
                return FixResult.Ok($"{name} is already online. No change was needed.",
                    before: "online", after: "online");

            // Only repair the thing that is actually wrong. A printer that is offline because it is
            // switched off must not have a setting switched off under it.
            if (!printer.WorkOffline)
                return FixResult.Ok(
                    $"{name} does not have the \"Use Printer Offline\" setting turned on. It is likely offline " +
                    "because it is powered off or off the network.",
                    before: "device offline", after: "device offline");

            if (dryRun)
                return FixResult.Ok($"Would clear the \"Use Printer Offline\" setting on {name}.",
                    before: "offline", after: "online (not applied)");

            try
            {
                // The WQL string is escaped by WqlValue. Backslashes are doubled first, so the
                // escapes added for quotes are not doubled again.
                using var search = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Printer WHERE DeviceID='{WqlValue(name)}'");
                using var found = search.Get();
                ManagementObject? target = null;
                // Only the first match is kept. Any other objects the search returns are not
                // disposed individually, but the collection is.
                foreach (ManagementObject m in found)
                    if (target == null) target = m;

                if (target == null)
                    return FixResult.Fail($"'{name}' could not be found in Windows to change.");

                using (target)
                {
                    target["WorkOffline"] = false;
                    target.Put();
                }
            }
            catch (Exception ex)
            {
                return FixResult.Fail($"Windows would not clear the Offline setting: {Short(ex.Message)}");
            }

            // Never report success from the write call alone; verification re-reads the printer
            // rather than trusting the response.
            var after = FindPrinter(name);
            // A null here means the printer disappeared during the change, and that is treated as
            // failure too.
            if (after == null || after.WorkOffline)
                return FixResult.Fail($"{name} still shows the Offline setting after the change.");

            return FixResult.Ok($"Cleared the \"Use Printer Offline\" setting on {name}.",
                before: "offline", after: "online");
        }

        // ------------------------------------------------------------------ ClearQueueRestartSpooler

        /// <summary>
        /// The commands equivalent to the print-queue repair, as the exact text a technician would type,
        /// so the user can see what will happen and, if they ever have to do it by hand, copy it.
        /// The spooler is stopped first, the folder is cleared only then, and the spooler is started last.
        /// </summary>
        public static readonly IReadOnlyList<string> ClearQueueCommandLines = new[]
        {
            "net stop spooler /y",
            "del /q /f \"%SystemRoot%\\System32\\spool\\PRINTERS\\*.*\"",
            "net start spooler",
        };

        /// <summary>
        /// Stops the Spooler, removes only the queued-job files, then starts it.
        /// </summary>
        internal static FixResult ClearQueueRestartSpooler(bool dryRun)
        {
            if (dryRun)
                return FixResult.Ok("Would stop the Windows print system, clear waiting jobs for every printer " +
                    "on this PC, and start it again.");

            // 1. Stop the spooler FIRST. Deleting files under an active spooler is a race and leaves
            //    half-written files behind.
            try
            {
                using var svc = new ServiceController(PrintSystem.ServiceName);
                // A spooler that is already stopped is left as it is. The start step later brings
                // it up in either case.
                if (svc.Status != ServiceControllerStatus.Stopped)
                {
                    svc.Stop();
                    // WaitForStatus throws a timeout after 60 s, which lands in the catch. No
                    // files are touched unless the stop completed.
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(SpoolerWaitMs));
                }
            }
            catch (Exception ex)
            {
                // Returning here leaves the spooler in whatever state the stop reached. The start
                // step does not run.
                return FixResult.Fail(
                    $"Could not stop the Windows print system to clear the queue (it may be busy). " +
                    $"No jobs were cleared: {Short(ex.Message)}");
            }

            // 2. Remove the spooled jobs. The print system is stopped, so nothing holds the files open.
            int removed = 0;
            string? lastError = null;
            try
            {
                // This resolves to %SystemRoot%\System32\spool\PRINTERS, the same folder as the
                // del line in ClearQueueCommandLines.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
                if (Directory.Exists(dir))
                {
                    foreach (string f in Directory.EnumerateFiles(dir))
                    {
                        // A per-file failure only records the last message and carries on. The
                        // count covers only the files that were actually deleted.
                        try { File.Delete(f); removed++; }
                        catch (Exception fileEx) { lastError = fileEx.Message; }
                    }
                }
            }
            catch (Exception ex) { lastError = ex.Message; }

            // 3. Always bring the spooler back up, whatever happened above.
            try
            {
                using var svc = new ServiceController(PrintSystem.ServiceName);
                if (svc.Status != ServiceControllerStatus.Running)
                {
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(SpoolerWaitMs));
                }
            }
            catch (Exception ex)
            {
                // The files are already gone at this point, so the message says the queue was
                // cleared even though the result is Fail.
                return FixResult.Fail(
                    $"Cleared the queue but the print system did not restart. Restart the Print Spooler " +
                    $"service, or restart the PC: {Short(ex.Message)}");
            }

            // Any error, including a failure to list the folder, produces the "left in place"
            // wording. Zero files removed is still Ok.
            string note = lastError == null
                ? $"Cleared {removed} waiting print job file(s) and restarted the Windows print system."
                : $"Cleared {removed} waiting print job file(s) and restarted the Windows print system. Some " +
                  $"files were in use and were left in place.";
            return FixResult.Ok(note);
        }

        // ------------------------------------------------------------------ CorrectTcpPortAddress

        /// <summary>
        /// Points an existing printer at a new IP address, keeping its driver, name and shares.
        ///
        /// Only this printer is moved: every other printer that shares the old port is left alone,
        /// and the old port is removed only once nothing uses it any more.
        /// </summary>
        internal static FixResult CorrectTcpPortAddress(PrinterFixArgs args, bool dryRun)
        {
            string printerName = (args.PrinterName ?? "").Trim();
            string oldPort     = (args.PortName ?? "").Trim();
            string ip          = (args.HostAddress ?? "").Trim();

            if (printerName.Length == 0) return FixResult.Fail("No printer was specified.");
            if (!IsValidIp(ip))          return FixResult.Fail(BadIpMessage(ip));
            if (FindPrinter(printerName) == null)
                return FixResult.Fail($"'{printerName}' is no longer installed on this PC.");

            string? missing = MissingCmdlets(
                "Get-PrinterPort:Name",
                "Add-PrinterPort:Name", "Add-PrinterPort:PrinterHostAddress", "Add-PrinterPort:PortNumber",
                "Add-PrinterPort:SNMP", "Add-PrinterPort:SNMPCommunity",
                "Set-Printer:Name", "Set-Printer:PortName",
                "Remove-PrinterPort:Name");
            if (missing != null) return FixResult.Fail(missing);

            // A blank or unreadable port falls back to the address the caller last saw. When both
            // are null, the "already points there" shortcut is skipped and the move goes ahead.
            string? currentElsewhere = GetPortHostAddress(oldPort) ?? args.PreviousHostAddress;
            // Compared as addresses, so an equal address with a different text form still counts
            // as no change.
            if (currentElsewhere != null && SameIp(currentElsewhere, ip))
                return FixResult.Ok($"{printerName} already points at {ip}. No change was needed.",
                    before: currentElsewhere, after: ip);

            // The port's own settings (port number, SNMP) are carried across rather than
            // replaced with defaults.
            var oldConfig = GetPortConfig(oldPort);
            // The port number falls back in order: the old port's own number, then the scanned
            // port, then 9100. A port whose number reads as 0 or cannot be parsed counts as
            // unknown.
            int number = oldConfig.Number ?? (args.RawPort > 0 ? args.RawPort : 9100);

            // An existing port already aimed at this address is reused rather than a duplicate
            // being created. In that case the old port's SNMP settings are not applied.
            string? existingPort = FindPortByAddress(ip);
            string newPortName   = existingPort ?? PickPortName(ip);
            // Printers other than this one that list the old port are counted only for the preview
            // message. The old port itself is never changed for them.
            int othersOnOldPort   = PrinterInventory.Snapshot().Count(p =>
                !string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase)
                && PortListContains(p.PortName, oldPort));

            if (dryRun)
                return FixResult.Ok(
                    $"Would point {printerName} at {ip} using port \"{newPortName}\"" +
                    $"{(existingPort == null ? " (created)" : " (already exists)")}" +
                    $"{(othersOnOldPort > 0 ? $", leaving {othersOnOldPort} other printer(s) on \"{oldPort}\" untouched." : ".")}",
                    before: currentElsewhere, after: ip);

            if (existingPort == null)
            {
                // SNMP flags are passed only when the old port reported SNMP as on. An unknown
                // index becomes 1, and an empty community string is omitted.
                string snmp = oldConfig.SnmpEnabled == true
                    ? $" -SNMP {(oldConfig.SnmpIndex ?? 1)}" +
                      (oldConfig.SnmpCommunity != null ? $" -SNMPCommunity {Ps(oldConfig.SnmpCommunity)}" : "")
                    : "";
                var (pExit, _, pErr) = RunPowerShell(
                    $"Add-PrinterPort -Name {PsName(newPortName)} -PrinterHostAddress {Ps(ip)} -PortNumber {number}{snmp}",
                    PsTimeoutMs);
                if (pExit != 0)
                    return FixResult.Fail($"Could not create a port for the new address: {Short(pErr)}");
            }

            var (sExit, _, sErr) = RunPowerShell(
                $"Set-Printer -Name {PsName(printerName)} -PortName {Ps(newPortName)}", PsTimeoutMs);
            if (sExit != 0)
                return FixResult.Fail($"Windows would not move the printer to the new address: {Short(sErr)}");

            // Verify against what Windows now reports rather than trusting the exit code.
            var inv = PrinterInventory.Snapshot();
            var moved = inv.FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase));
            if (moved == null || !PortListContains(moved.PortName, newPortName))
                return FixResult.Fail($"{printerName} did not move to the new address.");

            // Reclaim the broken port, but only once nothing else is still using it. A printer that
            // was deliberately left on that port must not find it gone.
            int stillUsing = inv.Count(p => PortListContains(p.PortName, oldPort));
            // The name check keeps the port from being removed in the case where the printer was
            // re-pointed back onto its own port.
            if (stillUsing == 0 && !string.Equals(oldPort, newPortName, StringComparison.OrdinalIgnoreCase))
            {
                // A failed removal is only logged. The printer has already moved, so the repair
                // still counts as a success.
                var (rExit, _, rErr) = RunPowerShell($"Remove-PrinterPort -Name {PsName(oldPort)}", 20_000);
                Logger.Info(rExit == 0
                    ? $"Removed the now-unused printer port '{oldPort}'"
                    : $"Left printer port '{oldPort}' in place: {Short(rErr)}", "PrinterFix");
            }

            // The three probes wait 1.5 s, 2.5 s and 3 s, at most 7 s in all. This gives a printer
            // that is still waking up a chance to answer. An unreachable printer is still an Ok
            // result, because Windows accepted the change.
            bool reachable = CanReach(ip, number, ShareProbeMs)
                          || CanReach(ip, number, 2_500) || CanReach(ip, number, 3_000);
            string wasNote = currentElsewhere != null ? $" (was {currentElsewhere})" : "";
            string portNote = number != 9100 ? $" on port {number}" : "";
            if (!reachable)
                return FixResult.Ok(
                    $"Pointed {printerName} at {ip}{wasNote}{portNote}. Windows accepted the change, but the printer " +
                    $"had not answered yet when we checked. If it still does not print, confirm the address on its screen.",
                    before: currentElsewhere, after: ip);

            return FixResult.Ok($"Pointed {printerName} at {ip}{wasNote}{portNote}, and it is responding.",
                before: currentElsewhere, after: ip);
        }

        // ------------------------------------------------------------------ AddTcpIpPrinter

        /// <summary>
        /// Adds a freshly-found printer at a specific scanned IP.
        ///
        /// The port is created explicitly rather than left to Windows. The port number is taken from
        /// what the scan measured, so a printer listening on 9101 is not silently added against 9100.
        /// </summary>
        internal static FixResult AddTcpIpPrinter(PrinterFixArgs args, bool dryRun)
        {
            string name = (args.PrinterName ?? "").Trim();
            string driver = (args.DriverName ?? "").Trim();
            string ip = (args.HostAddress ?? "").Trim();

            if (name.Length == 0)   return FixResult.Fail("No printer name was specified.");
            if (!IsValidIp(ip))     return FixResult.Fail(BadIpMessage(ip));
            if (driver.Length == 0) return FixResult.Fail("No driver was specified.");

            // Refuse to create a duplicate: repeated setup runs would otherwise add more queues
            // for one printer.
            if (FindPrinter(name) != null)
                return FixResult.Ok($"{name} is already installed. No change was needed.");

            if (!DriverInstalled(driver))
                return FixResult.Fail($"The driver \"{driver}\" is not installed on this PC. Install the " +
                    $"driver first, then try again.");

            // A failed read must not be mistaken for "nothing installed", or we would add a second
            // queue for a printer that is already there.
            if (!PrinterInventory.TrySnapshot(out var installedNow))
                return FixResult.Fail("Windows would not report the printers already installed on this PC, " +
                    "so adding another could leave two entries for the same device. Run the scan again in a moment.");

            // Addresses the inventory only guessed are ignored here, so a guessed match cannot
            // block a real add.
            var alreadyThere = installedNow.FirstOrDefault(p =>
                !p.HostAddressInferred && SameIp(p.HostAddress, ip));
            if (alreadyThere != null)
                return FixResult.Ok($"A printer for {ip} is already installed on this PC as " +
                    $"\"{alreadyThere.Name}\". Nothing was added.");

            string? missing = MissingCmdlets(
                "Get-PrinterPort:Name",
                "Add-PrinterPort:Name", "Add-PrinterPort:PrinterHostAddress", "Add-PrinterPort:PortNumber",
                "Add-Printer:Name", "Add-Printer:DriverName", "Add-Printer:PortName");
            if (missing != null) return FixResult.Fail(missing);

            int number = args.RawPort > 0 ? args.RawPort : 9100;
            string portName = FindPortByAddress(ip) ?? "IP_" + ip;

            if (dryRun)
                return FixResult.Ok(
                    $"Would use TCP/IP port {portName} ({ip}:{number}) and add {name} using \"{driver}\".");

            // If a port with this name exists at the same address, it is reused as it is. Its port
            // number is kept even when it differs from the scanned one.
            string? existingHost = GetPortHostAddress(portName);
            if (existingHost == null)
            {
                var (aExit, _, aErr) = RunPowerShell(
                    $"Add-PrinterPort -Name {PsName(portName)} -PrinterHostAddress {Ps(ip)} -PortNumber {number}",
                    PsTimeoutMs);
                if (aExit != 0)
                    return FixResult.Fail($"Could not create the printer port: {Short(aErr)}");
            }
            else if (!SameIp(existingHost, ip))
            {
                // Refuse to overwrite a port that points somewhere else - that is a job for the port
                // repair action, not for a quiet "add".
                return FixResult.Fail(
                    $"A printer port named \"{portName}\" already exists but points at {existingHost}, not {ip}. " +
                    $"Resolve that port in Windows first, then try again.");
            }

            var (pExit, _, pErr) = RunPowerShell(
                $"Add-Printer -Name {PsName(name)} -DriverName {Ps(driver)} -PortName {Ps(portName)}", PsTimeoutMs);
            if (pExit != 0)
                return FixResult.Fail($"Could not add the printer: {Short(pErr)}");

            if (FindPrinter(name) == null)
                return FixResult.Fail($"{name} was not present after the add.");

            return FixResult.Ok($"Added {name} on {ip} using \"{driver}\".",
                before: "not installed", after: "installed");
        }

        // ------------------------------------------------------------------ AddUncPrinter

        internal static FixResult AddUncPrinter(PrinterFixArgs args, bool dryRun)
        {
            string unc = (args.Unc ?? "").Trim();
            if (!IsValidUnc(unc)) return FixResult.Fail($"'{unc}' is not a valid \\\\host\\share name.");

            if (FindByName(unc) != null)
                return FixResult.Ok($"{unc} is already connected. No change was needed.");

            string? missing = MissingCmdlets("Add-Printer:ConnectionName");
            if (missing != null) return FixResult.Fail(missing);

            if (dryRun)
                return FixResult.Ok($"Would reconnect the shared printer {unc}.");

            var (exit, _, err) = RunPowerShell($"Add-Printer -ConnectionName {PsName(unc)}", PsTimeoutMs);
            if (exit != 0)
                return FixResult.Fail($"Could not reconnect the shared printer: {Short(err)}");

            if (FindByName(unc) == null)
                return FixResult.Fail($"{unc} was not present after reconnecting.");

            return FixResult.Ok($"Reconnected {unc}.", before: "not connected", after: "connected");
        }

        // ------------------------------------------------------------------ RefreshSharedConnection

        /// <summary>
        /// The host part of a \\host\share name, so the reachability probe is given a host rather
        /// than the full connection name.
        /// </summary>
        private static string UncHostOf(string unc)
        {
            // Leading backslashes are stripped, so "\\host\share" gives "host". With no separator,
            // the whole remainder is returned.
            string u = (unc ?? "").TrimStart('\\');
            int sep  = u.IndexOf('\\');
            return sep <= 0 ? u : u.Substring(0, sep);
        }

        private static bool CanReachShare(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            // The SMB port 445 is tried first, then NetBIOS 139, each for 1.5 s.
            return CanReach(host, 445, ShareProbeMs) || CanReach(host, 139, ShareProbeMs);
        }

        /// <summary>
        /// Drops a shared-printer connection and connects to it again. Used when sharing has been
        /// turned off and back on: Windows can keep a connection that still points at the previous
        /// session, so prints go nowhere even though the printer is fine.
        /// </summary>
        internal static FixResult RefreshSharedConnection(PrinterFixArgs args, bool dryRun)
        {
            string unc = (args.Unc ?? "").Trim();
            if (!IsValidUnc(unc)) return FixResult.Fail($"'{unc}' is not a valid \\\\host\\share name.");

            if (FindByName(unc) == null)
                return FixResult.Fail($"{unc} is not connected on this PC, so there is nothing to reconnect. " +
                    $"Add it from Printers and scanners instead.");

            // Needs both halves: the host must still be reachable AND the cmdlets to rebuild it.
            // Dropping the connection first only to find Add-Printer missing would leave the user
            // with the printer removed and not on this PC at all.
            string? missing = MissingCmdlets("Remove-Printer:Name", "Add-Printer:ConnectionName");
            if (missing != null) return FixResult.Fail(missing);

            // Never drop a working connection when the host is not even answering. Doing so would remove
            // the only way this PC could reach the printer, with nothing back afterwards.
            string host = UncHostOf(unc);
            // Reachability is checked before the dry-run return, so a preview also fails when the
            // host is down.
            if (!CanReachShare(host))
                return FixResult.Fail($"{host} is not answering, so disconnecting {unc} would leave this PC " +
                    $"with no way to connect to it again. Nothing was changed. Check that the PC sharing the " +
                    $"printer is switched on and on the network, then try again.");

            if (dryRun)
                return FixResult.Ok($"Would disconnect {unc} and connect to it again. The printer's driver is not changed.");

            var (offExit, _, offErr) = RunPowerShell($"Remove-Printer -Name {PsName(unc)}", PsTimeoutMs);
            if (offExit != 0)
                return FixResult.Fail($"Could not disconnect the shared printer: {Short(offErr)}");

            // After a successful remove, every failure path leaves the printer absent. This is why
            // the checks above happen before the remove.
            var (onExit, _, onErr) = RunPowerShell($"Add-Printer -ConnectionName {PsName(unc)}", PsTimeoutMs);
            if (onExit != 0)
                return FixResult.Fail(
                    $"{unc} was disconnected but could not be reconnected, so it is not on this PC at the " +
                    $"moment. Add it again from \\\\{UncHostOf(unc)} in Printers and scanners, or ask your " +
                    $"IT contact: this PC may only allow administrators to install printer drivers. " +
                    Short(onErr));

            if (FindByName(unc) == null)
                return FixResult.Fail($"{unc} was not present after reconnecting. " +
                    $"Add it again from Printers and scanners.");

            return FixResult.Ok($"Reconnected {unc}.", before: "connection rebuilt", after: "connected");
        }

        // ------------------------------------------------------------------ StartSpooler

        internal static FixResult StartSpooler(bool dryRun)
        {
            var before = PrintSystem.Read();
            if (before == SpoolerState.Running)
                return FixResult.Ok("The Windows print system is already running. No change was needed.",
                    before: "running", after: "running");

            // Disabled and Unknown are refused before the dry run, so a preview reports them as
            // well.
            if (before == SpoolerState.Disabled)
                return FixResult.Fail(
                    "The Windows print system is turned off in Windows, so it cannot be started from here. " +
                    "It has to be set back to Automatic first, which is a change for your IT contact to make.");

            if (before == SpoolerState.Unknown)
                return FixResult.Fail("Windows would not report the state of the print system, so it was left alone.");

            if (dryRun)
                return FixResult.Ok("Would start the Windows print system.",
                    before: "stopped", after: "running (not applied)");

            try
            {
                using var svc = new ServiceController(PrintSystem.ServiceName);
                // Start is called without checking the status first. If another process started
                // the spooler since the read above, Start may throw and this reports a failure.
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(SpoolerWaitMs));
            }
            catch (Exception ex)
            {
                return FixResult.Fail($"The Windows print system would not start: {Short(ex.Message)}");
            }

            // The state is read again after the wait, because a service that reaches Running can
            // stop again straight away.
            if (PrintSystem.Read() != SpoolerState.Running)
                return FixResult.Fail("The Windows print system did not stay running. The PC may need a restart.");

            return FixResult.Ok("Started the Windows print system. Your printers should be available again.",
                before: "stopped", after: "running");
        }

        // ------------------------------------------------------------------ helpers

        private static InstalledPrinter? FindPrinter(string name)
            => PrinterInventory.Snapshot().FirstOrDefault(
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// This is the same lookup as FindPrinter. A shared connection is matched by its
        /// \\host\share name.
        /// </summary>
        private static InstalledPrinter? FindByName(string name) => FindPrinter(name);

        private static InstalledPrinter? FindByPort(string portName)
            => PrinterInventory.Snapshot().FirstOrDefault(
                p => string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase));

        private static bool DriverInstalled(string driver)
            => PrinterInventory.InstalledDriverNames().Any(
                n => string.Equals(n, driver, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Explains which of the needed PowerShell commands or parameters are missing on this PC,
        /// or returns null when all of them are available.
        /// </summary>
        private static string? MissingCmdlets(params string[] specs)
            => CommandSurface.Explain("change this printer's settings", specs);

        /// <summary>
        /// A name for a new port at this address: the bare address, or "IP_" plus the address when
        /// a port with the bare name already exists.
        /// </summary>
        private static string PickPortName(string ip)
            => GetPortHostAddress(ip) != null ? "IP_" + ip : ip;

        /// <summary>
        /// Reads a port's number and SNMP settings. Anything that cannot be read is left empty.
        /// </summary>
        private static PortConfig GetPortConfig(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName)) return default;

            var (exit, stdout, _) = RunPowerShell(
                $"$p = Get-PrinterPort -Name {PsName(portName)} -ErrorAction SilentlyContinue; " +
                "if ($p) { \"$($p.PortNumber)|$($p.SNMPEnabled)|$($p.SNMPIndex)|$($p.SNMPCommunity)\" }", 20_000);
            if (exit != 0) return default;

            // The output is expected as number|enabled|index|community. Fewer than four fields
            // means the port was not found, so everything stays unknown.
            string[] parts = stdout.Trim().Split('|');
            if (parts.Length < 4) return default;

            // A zero or negative number or index is treated as unknown, so the caller falls back
            // to its defaults.
            int? number    = int.TryParse(parts[0].Trim(), out int n) && n > 0 ? n : null;
            bool? enabled  = bool.TryParse(parts[1].Trim(), out bool e) ? e : null;
            int? index     = int.TryParse(parts[2].Trim(), out int i) && i > 0 ? i : null;
            string community = parts[3].Trim();
            return new PortConfig(number, enabled, index, community.Length > 0 ? community : null);
        }

        /// <summary>
        /// Whether a printer's port list (comma-separated when it has several) contains this port.
        /// </summary>
        internal static bool PortListContains(string? portList, string? portName)
        {
            if (string.IsNullOrWhiteSpace(portList) || string.IsNullOrWhiteSpace(portName)) return false;
            // Multi-port printers report their ports as "A, B". Each part is trimmed and compared
            // ignoring case.
            foreach (string part in portList.Split(','))
                if (string.Equals(part.Trim(), portName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static bool CanReach(string host, int port, int timeoutMs)
        {
            try
            {
                using var client = new TcpClient();
                // Connected is checked as well as completion, so a connect that finishes with a
                // fault counts as unreachable. A timeout returns false without cancelling the
                // connect.
                return client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        private static string? FindPortByAddress(string ip)
        {
            var (exit, stdout, _) = RunPowerShell(
                $"Get-PrinterPort -ErrorAction SilentlyContinue | Where-Object {{ $_.PrinterHostAddress -eq {Ps(ip)} }} " +
                "| Select-Object -First 1 -ExpandProperty Name", 20_000);
            // A failed query and "no port at this address" both give null, which makes the callers
            // create a new port.
            if (exit != 0) return null;
            string name = stdout.Trim();
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Message for an address that cannot be used, in plain words and with the usual cause
        /// spelled out: octets padded with leading zeros, such as "192.168.002.055".
        /// </summary>
        private static string BadIpMessage(string entered)
        {
            string e = (entered ?? "").Trim();
            if (e.Length > 0 && Regex.IsMatch(e, @"(^|\.)0\d"))
                return $"Enter the address exactly as the printer's screen shows it, without extra leading " +
                       $"zeros (for example 192.168.2.55, not 192.168.002.055). '{e}' was not accepted.";
            return $"'{e}' is not a valid IP address.";
        }

        /// <summary>
        /// Are these the same address? Compared as addresses rather than strings, because
        /// <c>192.168.2.55</c>, <c>192.168.02.055</c> and <c>192.168.2.055</c> all name one device.
        /// </summary>
        internal static bool SameIp(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // TryParse reads an octet with a leading zero as octal, so the zeros are dropped first.
            static string Dec(string s) => Regex.Replace(s.Trim(), @"(?<=^|\.)0+(?=\d)", "");
            if (IPAddress.TryParse(Dec(a), out var ia) && IPAddress.TryParse(Dec(b), out var ib))
                return ia.Equals(ib);
            // When either side is a host name rather than an address, the texts are compared
            // ignoring case.
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string? GetPortHostAddress(string portName)
        {
            var (exit, stdout, _) = RunPowerShell(
                $"(Get-PrinterPort -Name {PsName(portName)} -ErrorAction SilentlyContinue).PrinterHostAddress", 20_000);
            // A failed query reads as "no such port", so callers treat the port as absent.
            if (exit != 0) return null;
            string a = stdout.Trim();
            return a.Length == 0 ? null : a;
        }

        /// <summary>
        /// Runs a PowerShell snippet, returning (exitCode, stdout, stderr).
        /// </summary>
        private static (int ExitCode, string StdOut, string StdErr) RunPowerShell(string command, int timeoutMs)
        {
            var r = ProcessRunner.PowerShell(command, timeoutMs);
            return (r.ExitCode, r.StdOut, r.StdErr);
        }

        /// <summary>
        /// Quote a value for a PowerShell command: <see cref="PsName"/> for a name parameter,
        /// <see cref="Ps"/> for a literal value.
        /// </summary>
        internal static string PsName(string? value) => ProcessRunner.QuotePattern(value);
        internal static string Ps(string? value) => ProcessRunner.Quote(value);

        internal static string WqlValue(string? value) => (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

        public static bool IsValidIp(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();

            // IPAddress.TryParse is lenient: it accepts a bare number as an address, and it reads a
            // padded form such as "192.168.002.055" as 192.168.2.55. Requiring exactly three dots and
            // the canonical text of the parsed address rejects both.
            if (!IPAddress.TryParse(s, out var a))                  return false;
            // Only IPv4 is accepted. An IPv6 literal parses but is refused here, so every port
            // address the repairs create is IPv4.
            if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            // IPv4 text always has exactly three dots. Anything else is a short form such as
            // "10.1" or a bare integer that TryParse would still accept.
            if (s.Count(c => c == '.') != 3)                        return false;

            return string.Equals(a.ToString(), s, StringComparison.Ordinal);
        }

        public static bool IsValidUnc(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (!s.StartsWith(@"\\")) return false;
            // \\host\share with nothing after the share separator, or with a quote character, is
            // rejected. The quote check is the one that matters for command construction.
            string body = s[2..];
            int sep = body.IndexOf('\\');
            // The share must have at least one character after the separator, and the host must be
            // non-empty. For example, "\\host\" and "\\\share" are both rejected.
            return sep > 0 && sep < body.Length - 1 && !body.Contains('"') && !body.Contains('\'');
        }

        private static string Short(string? s)
        {
            s = (s ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
            // Line breaks are flattened and the text is cut to 200 characters plus "..." so it
            // fits on one line in a result message.
            return s.Length <= 200 ? s : s[..200] + "...";
        }

        private readonly record struct PortConfig(int? Number, bool? SnmpEnabled, int? SnmpIndex, string? SnmpCommunity);
    }
}
