/*
 * Tests the printer flow from .prs files to fixes: ScanAsync turns a folder into label findings,
 * PrinterFixPlanner maps a finding plus the installed printers and known drivers to a fix plan,
 * PrinterDoctor.FindMatch pairs a .prs file with an installed printer, and FixRunner carries a
 * dry-run fix through to PrinterOps.
 */
using System.Text;
using AppDashboard.Services.Printers;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Tests;

/// <summary>
/// WMI and the spooler do not answer here, so the inventory is empty and the print system Unknown.
/// </summary>
public class PrinterTests
{
    /// <summary>
    /// The port name is USB001 when no host is given, or IP_ followed by the host, which is also
    /// stored as the host address.
    /// </summary>
    private static InstalledPrinter Printer(string name, string? host = null, bool workOffline = false,
        uint errorState = 0, string driver = "Generic", bool isDefault = false) =>
        new(name, driver, host == null ? "USB001" : "IP_" + host, host, 1, 9100, workOffline, errorState, 0, isDefault);

    /// <summary>A .prs file: <paramref name="head"/> at the start, the model at its fixed offset.</summary>
    private static byte[] Prs(string head, string model)
    {
        // 96 bytes hold the head at offset 0 and the model at 32; the unused bytes stay zero and
        // end each string.
        var bytes = new byte[96];
        Encoding.Latin1.GetBytes(head).CopyTo(bytes, 0);
        Encoding.ASCII.GetBytes(model).CopyTo(bytes, 32);
        return bytes;
    }

    [Fact]
    public async Task Scan_lists_label_ports_not_installed_and_skips_suffixed_copies()
    {
        var dir = Directory.CreateTempSubdirectory("cc-crx-").FullName;
        File.WriteAllBytes(Path.Combine(dir, "Label1.prs"), Prs("127.0.0.1", "ZDesigner GK420d"));
        File.WriteAllBytes(Path.Combine(dir, "Label2.prs"), Prs(@"\\frontdesk\Zebra", "ZDesigner GK420d"));
        // Label1b is a suffixed copy of Label1, so only Label 1 and Label 2 are expected as
        // findings.
        File.WriteAllBytes(Path.Combine(dir, "Label1b.prs"), Prs("127.0.0.1", "ZDesigner GK420d"));
        try
        {
            // With nothing installed, each label port is expected NotInstalled, flagged for
            // attention and unmatched.
            var scan = await PrinterMonitor.ScanAsync(true, dir);

            Assert.Null(scan.PrintSystem);
            Assert.Empty(scan.Installed);
            Assert.Equal(new[] { "Label 1", "Label 2" }, scan.LabelPrint.Select(f => f.Key).OrderBy(k => k));
            Assert.All(scan.LabelPrint, f =>
            {
                Assert.Equal(PrinterState.NotInstalled, f.State);
                Assert.True(f.NeedsAttention);
                Assert.Null(f.MatchedPrinter);
            });

            // Label printing not in use, or no folder: no label findings.
            Assert.Empty((await PrinterMonitor.ScanAsync(false, dir)).LabelPrint);
            Assert.Empty((await PrinterMonitor.ScanAsync(true, Path.Combine(dir, "missing"))).LabelPrint);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Planner_turns_each_finding_into_its_plan()
    {
        var none = Array.Empty<string>();

        // A stopped print system: start it.
        var spooler = PrinterFixPlanner.Plan(PrintSystem.Diagnose(SpoolerState.NotRunning),
            Array.Empty<InstalledPrinter>(), none);
        Assert.Equal(FixKind.PrinterStartSpooler, spooler.Descriptor!.Kind);

        // Offline through "Use Printer Offline": resume that printer.
        var offline = new PrinterFinding("Front", PrinterState.Offline, "Front is offline.", "USB001", null);
        var resume = PrinterFixPlanner.Plan(offline, new[] { Printer("Front", workOffline: true) }, none);
        Assert.Equal(FixKind.PrinterResumeOffline, resume.Descriptor!.Kind);
        Assert.Equal("Front", resume.Descriptor.Printer!.PrinterName);

        // A jam: clear the queue, after saying it drops every printer's waiting jobs.
        var jam = new PrinterFinding("Front", PrinterState.Error, "Front has stopped: jammed.", "USB001", null);
        var clear = PrinterFixPlanner.Plan(jam, new[] { Printer("Front", errorState: 8) }, none);
        Assert.Equal(FixKind.PrinterClearQueueRestartSpooler, clear.Descriptor!.Kind);
        Assert.True(clear.LeadWithGuided);
        Assert.Contains(clear.PreviewSteps, s => s.Contains("every printer"));

        // Unreachable on TCP/IP: ask for the address, seeded with the known one, empty when inferred.
        var lost = new PrinterFinding("Back", PrinterState.Unreachable, "Back is not answering.", "IP_127.0.0.1", null);
        var address = PrinterFixPlanner.Plan(lost, new[] { Printer("Back", "127.0.0.1") }, none);
        Assert.Equal(FixKind.PrinterCorrectTcpPortAddress, address.Descriptor!.Kind);
        Assert.Equal(FixInputKind.Ip, address.Input!.Kind);
        Assert.Equal("127.0.0.1", address.Input.Placeholder);
        var guessed = Printer("Back", "127.0.0.1") with { HostAddressInferred = true };
        Assert.Equal("", PrinterFixPlanner.Plan(lost, new[] { guessed }, none).Input!.Placeholder);

        // A label port not installed whose driver is here: add it.
        var prs = PrsReader.FromBytes("Label1.prs", Prs("127.0.0.1", "ZDesigner GK420d"));
        var missing = new PrinterFinding("Label 1", PrinterState.NotInstalled, "Not installed.", "", prs);
        var add = PrinterFixPlanner.Plan(missing, Array.Empty<InstalledPrinter>(), new[] { "zdesigner gk420d" });
        Assert.Equal(FixKind.PrinterAddTcpIp, add.Descriptor!.Kind);
        Assert.Equal("127.0.0.1", add.Descriptor.Printer!.HostAddress);

        // A shared printer offline on its own: rebuild the connection to its UNC.
        var shared = new PrinterFinding(@"\\frontdesk\Zebra", PrinterState.Offline, "Offline.", "", null);
        // The finding is named by the UNC path, and the plan carries that path as Unc.
        var reconnect = PrinterFixPlanner.Plan(shared, new[] { Printer(@"\\frontdesk\Zebra") }, none);
        Assert.Equal(FixKind.PrinterRefreshSharedConnection, reconnect.Descriptor!.Kind);
        Assert.Equal(@"\\frontdesk\Zebra", reconnect.Descriptor.Printer!.Unc);
    }

    [Fact]
    public void FindMatch_picks_the_printer_for_each_kind()
    {
        var tcp = Printer("Back", "127.0.0.1");
        var share = Printer(@"\\frontdesk\Zebra");
        var byIpName = Printer(@"\\127.0.0.9\Labels");
        var local = Printer("Labels", driver: "ZDesigner GK420d");
        var dflt = Printer("Office", isDefault: true);
        var all = new[] { tcp, share, byIpName, local, dflt };

        InstalledPrinter? Match(string head, string model = "") =>
            PrinterDoctor.FindMatch(PrsReader.FromBytes("Label1.prs", Prs(head, model)), all);

        // Expected: an IP head, or a UNC whose host is that IP, picks the TCP/IP printer; another
        // UNC by IP matches by name; a host name matches ignoring case; an empty head falls to the
        // driver model, then to the default; an unknown IP matches nothing.
        Assert.Same(tcp, Match("127.0.0.1"));
        Assert.Same(tcp, Match(@"\\127.0.0.1\Zebra"));
        Assert.Same(byIpName, Match(@"\\127.0.0.9\Labels"));
        Assert.Same(share, Match(@"\\FRONTDESK\Zebra"));
        Assert.Same(local, Match("", "ZDesigner GK420d"));
        Assert.Same(dflt, Match(""));
        Assert.Null(Match("127.0.0.2"));
    }

    [Fact]
    public async Task Dry_run_resume_reaches_PrinterOps_and_finds_no_such_printer()
    {
        // Even as a dry run the fix reaches PrinterOps, which is expected to fail because no
        // printer named Front is installed.
        var result = await FixRunner.ApplyAsync(new FixDescriptor
        {
            Kind = FixKind.PrinterResumeOffline,
            DryRun = true,
            Printer = new PrinterFixArgs { PrinterName = "Front" },
        });

        Assert.False(result.Success);
        Assert.Contains("no longer installed", result.Message);
    }
}
