/*
 * Tests print rules that need no printer: error codes read from typed or pasted text, .prs files
 * classified by how they connect, Point and Print policy values summarised, the troubleshooter's
 * result on this PC, and PrinterOps address and port checks.
 */
using System.Text;
using AppDashboard.Services.Printers;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Tests;

public class PrintRulesTests
{
    [Fact]
    public void Error_codes_are_found_as_typed_and_in_pasted_text()
    {
        // Find accepts a decimal or bare hex code, or a 0x value amid punctuation: 3EB is 1003 and
        // 0x0000011b is 283; 0x1801 and 12345 are expected to give null.
        Assert.Equal(1801u, PrintErrorCatalog.Find("1801")!.Code);
        Assert.Equal(1003u, PrintErrorCatalog.Find("3EB")!.Code);
        Assert.Equal(283u, PrintErrorCatalog.Find(" (0x0000011b). ")!.Code);
        Assert.Null(PrintErrorCatalog.Find("0x1801"));
        Assert.Null(PrintErrorCatalog.Find("12345"));

        // Explain passes over the bare 0x and 0x80070005 and returns 0x00000bcb, which is 3019.
        Assert.Equal(3019u, PrintErrorCatalog.Explain("Failed: 0x, then 0x80070005, then 0x00000bcb.")!.Code);
        Assert.Null(PrintErrorCatalog.Explain("The printer is offline."));
    }

    /// <summary>
    /// A .prs image of 32 zero bytes, then the model and the rest, each Latin-1 and
    /// null-terminated; the file name feeds PortLabel.
    /// </summary>
    private static PrsPrinter Prs(string file, string model, string rest = "") =>
        PrsReader.FromBytes(file, [.. new byte[32], .. Encoding.Latin1.GetBytes(model + "\0" + rest + "\0")]);

    [Fact]
    public void Prs_files_are_classified_by_connection()
    {
        var host = Prs("Label2.prs", "Zebra GK420d", @"\\FRONTPC\Zebra");
        // Labels come from the file stem split before a digit or capital: Label2 gives Label 2,
        // ReportA gives Report A, Custom stays.
        Assert.Equal((PrinterConnectionKind.UncHost, @"\\FRONTPC\Zebra", null, "Label 2"), (host.Kind, host.Unc, host.Ip, host.PortLabel));
        var uncIp = Prs("ReportA.prs", "Zebra", @"\\192.168.1.20\Zebra");
        Assert.Equal((PrinterConnectionKind.UncIp, "192.168.1.20", "Report A"), (uncIp.Kind, uncIp.Ip, uncIp.PortLabel));
        var tcp = Prs("Custom.prs", "Zebra", "IP 10.0.0.7:9100");
        Assert.Equal((PrinterConnectionKind.TcpIp, "10.0.0.7", "Custom"), (tcp.Kind, tcp.Ip, tcp.PortLabel));

        Assert.Equal(PrinterConnectionKind.Local, Prs("Label1.prs", "Zebra GK420d").Kind);
        Assert.Equal(PrinterConnectionKind.DefaultOrUnspecified, Prs("Label1.prs", "winspool").Kind);
        Assert.Equal(PrinterConnectionKind.DefaultOrUnspecified, Prs("Label1.prs", "   ").Kind);
    }

    [Fact]
    public void Point_and_print_policy_reads_weakened_blocking_and_default_settings()
    {
        // A 0 on the restriction and a 1 on the no-warning key both count as weakened and lift the
        // admin-only driver restriction.
        var weakened = PointAndPrintPolicy.Build(new() { RestrictDriverInstallationToAdministrators = 0, NoWarningNoElevationOnInstall = 1 });
        Assert.False(weakened.DriverInstallRestricted);
        Assert.Equal(["RestrictDriverInstallationToAdministrators", "NoWarningNoElevationOnInstall"], weakened.Weakened.Select(s => s.Name));

        // Each of these values is expected to produce one Blocking entry: an empty trusted server
        // list, or a read command under Printers\PackagePointAndPrint.
        var blocking = PointAndPrintPolicy.Build(new() { TrustedServers = 1 });
        Assert.Contains("currently empty", Assert.Single(blocking.Blocking).Meaning);
        var packageOnly = Assert.Single(PointAndPrintPolicy.Build(new() { PackagePointAndPrintOnly = 1 }).Blocking);
        Assert.Contains(@"\Printers\PackagePointAndPrint""", packageOnly.ReadCommand);

        var unset = PointAndPrintPolicy.Build(new());
        Assert.True(unset.DriverInstallRestricted && unset.RestrictionIsWindowsDefault);
        Assert.Empty(unset.Weakened.Concat(unset.Blocking));
    }

    /// <summary>Passes once PrinterInventory (issue 7) replaces its placeholder.</summary>
    [Fact]
    public async Task Point_and_print_troubleshooter_reports_an_unreadable_registry_and_nothing_else()
    {
        // Expects exactly two problems, Blocking then Reference, the first naming the unreadable
        // sharing rules.
        var found = await new PointAndPrintTroubleshooter().DiagnoseAsync();

        Assert.Equal([ProblemSeverity.Blocking, ProblemSeverity.Reference], found.Select(p => p.Severity));
        Assert.Equal("This PC's printer sharing rules could not be read", found[0].Title);
    }

    [Fact]
    public void Printer_addresses_shares_and_port_lists()
    {
        // IsValidIp trims, then wants four dotted decimal parts with no leading zeros; short
        // forms, IPv6 and names fail.
        Assert.True(PrinterOps.IsValidIp(" 192.168.2.55 "));
        Assert.False(PrinterOps.IsValidIp("192.168.002.055"));
        Assert.False(PrinterOps.IsValidIp("10.1"));
        Assert.False(PrinterOps.IsValidIp("::1"));
        Assert.False(PrinterOps.IsValidIp("printer"));

        Assert.True(PrinterOps.IsValidUnc(@"\\FRONTPC\Zebra"));
        Assert.False(PrinterOps.IsValidUnc(@"FRONTPC\Zebra"));
        Assert.False(PrinterOps.IsValidUnc(@"\\\Zebra"));
        Assert.False(PrinterOps.IsValidUnc(@"\\FRONTPC\"));
        Assert.False(PrinterOps.IsValidUnc(@"\\FRONTPC\Bob's"));

        // SameIp compares addresses by value, so 02 and 055 equal 2 and 55, and compares names
        // ignoring case; null does not match.
        Assert.True(PrinterOps.SameIp("192.168.2.55", "192.168.02.055"));
        Assert.False(PrinterOps.SameIp("192.168.2.55", "192.168.2.56"));
        Assert.True(PrinterOps.SameIp("FrontPC", "frontpc"));
        Assert.False(PrinterOps.SameIp(null, "frontpc"));

        Assert.True(PrinterOps.PortListContains("IP_10.0.0.7, USB001", "usb001"));
        Assert.False(PrinterOps.PortListContains("IP_10.0.0.7", "IP_10.0.0.70"));
        Assert.False(PrinterOps.PortListContains(null, "USB001"));
    }
}
