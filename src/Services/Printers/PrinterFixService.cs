using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AppDashboard.Services.Printers
{
    /// <summary>
    /// The bounded set of guided printer fixes the dashboard can offer.
    /// </summary>
    public enum PrinterFixKind
    {
        /// <summary>
        /// A descriptor whose JSON lacks Kind deserializes to GuidedOnly, the zero value.
        /// </summary>
        GuidedOnly = 0,
        ResumeOffline,
        ClearQueueRestartSpooler,
        CorrectTcpPortAddress,
        AddTcpIpPrinter,
        AddUncPrinter
    }

    /// <summary>
    /// The exact, narrow instruction handed to the elevated worker. It carries neither a command
    /// line nor a shell fragment — only one of the named operations and its own arguments.
    /// </summary>
    public sealed class PrinterFixDescriptor
    {
        /// <summary>Wire-format version.</summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Kind travels as its integer value because JsonOpts has no enum converter, so reordering
        /// or inserting enum members changes what an already-written descriptor means.
        /// </summary>
        public PrinterFixKind Kind { get; set; }

        public bool DryRun { get; set; }

        /// <summary>ResumeOffline / AddTcpIpPrinter: the printer's name.</summary>
        public string? PrinterName { get; set; }

        /// <summary>CorrectTcpPortAddress / AddTcpIpPrinter: the TCP/IP port name.</summary>
        public string? PortName { get; set; }

        /// <summary>AddTcpIpPrinter: the printer driver.</summary>
        public string? DriverName { get; set; }

        /// <summary>CorrectTcpPortAddress / AddTcpIpPrinter: the printer address.</summary>
        public string? HostAddress { get; set; }

        /// <summary>CorrectTcpPortAddress: the address being replaced.</summary>
        public string? PreviousHostAddress { get; set; }

        /// <summary>AddTcpIpPrinter: the printer's raw port.</summary>
        public int RawPort { get; set; }

        /// <summary>AddUncPrinter: the shared printer's UNC path.</summary>
        public string? Unc { get; set; }
    }

    /// <summary>Outcome of a guided fix, returned to the UI and logged.</summary>
    public sealed class PrinterFixResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>The address/state before the change, when known.</summary>
        public string? Before { get; set; }
        /// <summary>The address/state after the change, when known.</summary>
        public string? After { get; set; }

        public static PrinterFixResult Ok(string message, string? before = null, string? after = null) =>
            new PrinterFixResult { Success = true, Message = message, Before = before, After = after };

        public static PrinterFixResult Fail(string message) =>
            new PrinterFixResult { Success = false, Message = message };
    }

    /// <summary>
    /// Guided, plain-language printer repairs. The non-elevated app serializes a
    /// <see cref="PrinterFixDescriptor"/> and relaunches its own executable elevated (<c>runas</c>);
    /// the elevated copy does the one bounded operation and writes back a <see cref="PrinterFixResult"/>.
    /// </summary>
    public static class PrinterFixRunner
    {
        /// <summary>Command-line flag that switches a launch into the elevated worker.</summary>
        public const string Arg = "--apply-printer-fix";

        private static readonly JsonSerializerOptions JsonOpts =
            new JsonSerializerOptions { WriteIndented = false };

        /// <summary>Bound for the elevated child; long enough for a slow spooler, never "hanging forever".</summary>
        private const int ElevatedTimeoutMs = 420_000;

        /// <summary>Result JSON must live under the app's own private fixes folder.</summary>
        private const string ResultSuffix = ".result.json";

        /// <summary>Result files older than this are swept on the next run.</summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

        private static string FixDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClinicConcierge", "fixes");

        /// <summary>
        /// Applies a guided fix. The per-user repair (AddUncPrinter) runs in-process; every other
        /// kind is relaunched in this executable elevated. A UAC decline returns a plain failure
        /// result rather than an exception.
        /// </summary>
        public static async Task<PrinterFixResult> ApplyAsync(PrinterFixDescriptor descriptor,
            CancellationToken ct = default)
        {
            // Only AddUncPrinter skips elevation. Every other kind, including GuidedOnly, goes
            // through the elevated worker.
            if (descriptor.Kind == PrinterFixKind.AddUncPrinter)
            {
                Logger.Info($"Printer fix requested: {Describe(descriptor)} (per-user)", "PrinterFix");
                // The in-process repair runs on a pool thread to keep the caller responsive. The
                // token only cancels it before it starts.
                var r = await Task.Run(() => PrinterOps.Run(descriptor), ct).ConfigureAwait(false);
                Logger.Info($"Printer fix {(r.Success ? "succeeded" : "failed")}: {Describe(descriptor)} - {r.Message}", "PrinterFix");
                return r;
            }

            return await ApplyElevatedAsync(descriptor, ct).ConfigureAwait(false);
        }

        private static async Task<PrinterFixResult> ApplyElevatedAsync(PrinterFixDescriptor descriptor,
            CancellationToken ct)
        {
            // The worker is this same executable, so a missing process path means nothing can be
            // launched.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
                return PrinterFixResult.Fail("Could not locate the application to run the fix.");

            string resultPath;
            string encoded;
            try
            {
                // The folder must exist before the sweep enumerates it and before the worker
                // creates the result file.
                Directory.CreateDirectory(FixDir);
                PruneStale();

                // base64 so the JSON survives the runas command line without quoting.
                resultPath = Path.Combine(FixDir, $"result-{Guid.NewGuid():n}{ResultSuffix}");
                encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(descriptor, JsonOpts)));
            }
            catch (Exception ex)
            {
                return PrinterFixResult.Fail("Could not prepare the fix: " + ex.Message);
            }

            Logger.Info($"Printer fix requested: {Describe(descriptor)} (elevating)", "PrinterFix");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"{Arg} {encoded} \"{resultPath}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi);
                if (proc == null)
                    return Cleanup(resultPath, PrinterFixResult.Fail("The fix could not be started."));

                // WaitForExit blocks, so it runs on a pool thread. The 420,000 ms bound is seven
                // minutes, and the token only prevents the wait from starting.
                var exited = await Task.Run(() => proc.WaitForExit(ElevatedTimeoutMs), ct)
                                         .ConfigureAwait(false);
                if (!exited)
                {
                    Logger.Warn($"Printer fix still running past timeout: {Describe(descriptor)}", "PrinterFix");
                    // On timeout the result file is left in place because the child may still
                    // write it. PruneStale removes it once it is over 15 minutes old on a later
                    // elevated run.
                    return PrinterFixResult.Fail("The fix is taking longer than expected. Check the printer shortly, then run the scan again.");
                }

                // The result file wins. When it is missing or unreadable, the exit code decides:
                // the worker returns 0 on success and 1 otherwise, and an unreadable code counts
                // as -1.
                var result = ReadResult(resultPath)
                             ?? (SafeExitCode(proc) == 0
                                 ? PrinterFixResult.Ok("The fix completed.")
                                 : PrinterFixResult.Fail("The fix did not complete."));

                // Fail leaves Before null, so failures log without the was/now suffix.
                Logger.Info($"Printer fix {(result.Success ? "succeeded" : "failed")}: {Describe(descriptor)} - {result.Message}"
                            + (result.Before != null ? $" (was: {result.Before}; now: {result.After})" : ""), "PrinterFix");
                return Cleanup(resultPath, result);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
            {
                Logger.Info("Printer fix cancelled at the elevation prompt.", "PrinterFix");
                return Cleanup(resultPath, PrinterFixResult.Fail("The change needs administrator approval, which was declined."));
            }
            catch (Exception ex)
            {
                Logger.Warn("Printer fix could not run: " + ex.Message, "PrinterFix");
                return Cleanup(resultPath, PrinterFixResult.Fail("The fix could not run: " + ex.Message));
            }
        }

        /// <summary>
        /// Entry point for the elevated worker, invoked by <see cref="Program"/> when it sees
        /// <see cref="Arg"/>. Decodes the descriptor, dispatches the one operation, and writes the
        /// result back. Returns the process exit code.
        /// </summary>
        public static int RunFromDescriptor(string payloadBase64, string resultPath)
        {
            PrinterFixResult result;
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));
                var descriptor = JsonSerializer.Deserialize<PrinterFixDescriptor>(json);
                // A payload of the JSON literal null deserializes to null rather than throwing.
                if (descriptor == null) result = PrinterFixResult.Fail("The fix instructions could not be read.");
                else
                {
                    result = PrinterOps.Run(descriptor);
                    Logger.Info($"Applied printer fix (elevated): {Describe(descriptor)} - {(result.Success ? "ok" : "failed")}: {result.Message}", "PrinterFix");
                }
            }
            catch (Exception ex)
            {
                result = PrinterFixResult.Fail("The fix could not be applied: " + ex.Message);
            }

            // The result is written even on failure so the parent receives the message, not just
            // the exit code.
            WriteResult(resultPath, result);
            // The exit code mirrors Success so the parent can still decide when the result file is
            // missing.
            return result.Success ? 0 : 1;
        }

        // ---------- File plumbing ----------

        private static void WriteResult(string resultPath, PrinterFixResult result)
        {
            try
            {
                // The worker writes only to a path shaped like one the parent builds, for example
                // C:\Users\name\AppData\Local\ClinicConcierge\fixes\result-<32 hex
                // digits>.result.json.
                if (!IsAcceptableResultPath(resultPath))
                {
                    Logger.Warn("Ignored a printer-fix result path outside the fixes folder.", "PrinterFix");
                    return;
                }
                // CreateNew throws if the file already exists, so an existing file at that path is
                // never overwritten; the catch below swallows that case.
                using (var fs = new FileStream(resultPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                    sw.Write(JsonSerializer.Serialize(result, JsonOpts));
            }
            catch { /* the dispatcher may have already returned; nothing to do */ }
        }

        private static bool IsAcceptableResultPath(string path)
        {
            try
            {
                // Separators are normalized first so a path using forward slashes still matches
                // the backslash folder check below.
                var full = Path.GetFullPath(path).Replace('/', '\\');
                return Path.IsPathRooted(full)
                       && full.EndsWith(ResultSuffix, StringComparison.OrdinalIgnoreCase)
                       && full.Contains("\\ClinicConcierge\\fixes\\", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static PrinterFixResult? ReadResult(string resultPath)
        {
            try
            {
                if (File.Exists(resultPath))
                    return JsonSerializer.Deserialize<PrinterFixResult>(File.ReadAllText(resultPath));
            }
            catch { }
            return null;
        }

        private static int SafeExitCode(Process p)
        {
            // ExitCode can throw, and -1 then counts as failure.
            try { return p.ExitCode; } catch { return -1; }
        }

        private static PrinterFixResult Cleanup(string resultPath, PrinterFixResult result)
        {
            // The result file is removed on every path that reaches here, success or failure.
            try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { }
            return result;
        }

        private static void PruneStale()
        {
            try
            {
                var cutoff = DateTime.UtcNow - StaleAfter;
                foreach (var f in Directory.EnumerateFiles(FixDir, "*.result.json"))
                    try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Used only for log lines. GuidedOnly and unknown values log the enum name.
        /// </summary>
        private static string Describe(PrinterFixDescriptor d) => d.Kind switch
        {
            PrinterFixKind.ResumeOffline => $"resume offline printer '{d.PrinterName}'",
            PrinterFixKind.ClearQueueRestartSpooler => "clear print queue + restart spooler",
            PrinterFixKind.CorrectTcpPortAddress => $"repoint port '{d.PortName}' {d.PreviousHostAddress} -> {d.HostAddress}",
            PrinterFixKind.AddTcpIpPrinter => $"add TCP/IP printer '{d.PrinterName}' at {d.HostAddress} ({d.DriverName})",
            PrinterFixKind.AddUncPrinter => $"reconnect shared printer '{d.Unc}'",
            _ => d.Kind.ToString()
        };
    }
}
