/*
 * Checks descriptor validation and the rule for where the elevated side may write its result file.
 * Validate returns null for a coherent descriptor and a message otherwise; the cases cover the
 * schema version, an unknown kind, and which argument block each kind may carry.
 */
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Tests;

public class FixRulesTests
{
    [Fact]
    public void Fix_descriptor_refuses_incoherent_instructions()
    {
        // By default the descriptor carries printer arguments and no launch arguments, so each
        // case states only what it changes.
        static string? Check(FixKind kind, bool printer = true, bool launch = false, int version = FixDescriptor.CurrentSchemaVersion) =>
            new FixDescriptor
            {
                SchemaVersion = version, Kind = kind,
                Printer = printer ? new PrinterFixArgs() : null,
                ElevatedLaunch = launch ? new ElevatedLaunchFixArgs() : null,
            }.Validate();

        Assert.Equal("Unsupported fix descriptor version 1.", Check(FixKind.PrinterResumeOffline, version: 1));
        Assert.Contains("action this version does not have", Check((FixKind)99));
        // GuidedOnly must carry no argument block at all, not even an empty one.
        Assert.Equal("Guided steps carry no parameters.", Check(FixKind.GuidedOnly));
        Assert.Null(Check(FixKind.GuidedOnly, printer: false));
        // A printer kind needs printer arguments. It is refused when launch arguments are set too,
        // and refused with a different message when it carries launch arguments alone.
        Assert.Contains("missing their parameters", Check(FixKind.PrinterAddUnc, printer: false));
        Assert.Contains("more than one kind", Check(FixKind.PrinterAddUnc, launch: true));
        Assert.Contains("do not belong to that action", Check(FixKind.PrinterAddUnc, printer: false, launch: true));
        Assert.Null(Check(FixKind.PrinterAddUnc));
    }

    [Fact]
    public void Result_path_must_be_a_result_file_directly_in_the_fixes_folder()
    {
        // Only a name ending in .result.json directly inside FixDir passes. Another folder fails,
        // and so do a ".." step out and a subfolder.
        Assert.True(FixRunner.IsAcceptableResultPath(Path.Combine(FixRunner.FixDir, "r1.result.json")));
        Assert.False(FixRunner.IsAcceptableResultPath(Path.Combine(FixRunner.FixDir, "r1.json")));
        Assert.False(FixRunner.IsAcceptableResultPath(Path.Combine(Path.GetTempPath(), "r1.result.json")));
        Assert.False(FixRunner.IsAcceptableResultPath(Path.Combine(FixRunner.FixDir, "..", "r1.result.json")));
        Assert.False(FixRunner.IsAcceptableResultPath(Path.Combine(FixRunner.FixDir, "sub", "r1.result.json")));
    }
}
