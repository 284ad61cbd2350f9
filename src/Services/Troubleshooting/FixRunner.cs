using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using AppDashboard.Services.Platform;

namespace AppDashboard.Services.Troubleshooting;

/// <summary>
/// The one place a repair runs. Per-user fixes and previews run in this process;
/// fixes that need administrator rights relaunch this application elevated with
/// <see cref="Arg"/>, the descriptor as base64 JSON on the command line, and a
/// result path inside <see cref="FixDir"/>. The elevated side writes one JSON result
/// there, which this process reads back and then deletes. Each request and outcome
/// is logged as one line via <see cref="Logger"/>.
/// </summary>
public static class FixRunner
{
    public const string Arg = "--apply-fix";
    private const string ResultSuffix = ".result.json";

    /// <summary>
    /// Seven minutes, long enough for the user to answer the elevation prompt and for a spooler
    /// restart or task registration to finish; past that the caller gets a "check shortly" message
    /// while the helper may still be running.
    /// </summary>
    private const int ElevatedTimeoutMs = 420000;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    internal static string FixDir => Path.Combine(AppPaths.Local, "fixes");
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Validates the descriptor, then runs it: in this process for a dry run or a fix
    /// that does not need administrator rights, otherwise through the elevated
    /// helper. An incoherent descriptor is refused, never run.
    /// </summary>
    public static Task<FixResult> ApplyAsync(FixDescriptor descriptor, CancellationToken ct = default)
    {
        var error = descriptor.Validate();
        if (error != null)
        {
            Logger.Warn("Refused an incoherent fix descriptor: " + error, "Fix");
            return Task.FromResult(FixResult.Fail(error));
        }

        // A dry run always stays in this process, even for a kind that needs administrator rights,
        // so a preview never raises an elevation prompt.
        if (descriptor.DryRun || FixKinds.ElevationOf(descriptor.Kind) != FixElevation.RequiresAdmin)
        {
            Logger.Info("Fix requested: " + Describe(descriptor) + " (per-user)", "Fix");

            return Task.Run(() =>
            {
                var r = Dispatch(descriptor);
                Logger.Info($"Fix {(r.Success ? "succeeded" : "failed")}: {Describe(descriptor)} - {r.Message}", "Fix");
                return r;
            }, ct);
        }

        // The token only stops the task before it starts; once the elevated helper is launched,
        // the wait is bounded only by the timeout.
        return Task.Run(() => ApplyElevated(descriptor), ct);
    }

    // Relaunches this application elevated and waits for its written result. A
    // declined elevation prompt, a timeout and a missing result each give a plain message.
    private static FixResult ApplyElevated(FixDescriptor descriptor)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return FixResult.Fail("Could not locate the application to run the fix.");

        string resultPath, payload;
        try
        {
            Directory.CreateDirectory(FixDir);
            // Pruning happens before each elevated run, so results left by timed-out or crashed
            // runs do not pile up in the folder.
            PruneStale();
            resultPath = Path.Combine(FixDir, "result-" + Guid.NewGuid().ToString("n") + ResultSuffix);
            // Base64 keeps the JSON's quotes and spaces out of the command line, so the whole
            // descriptor arrives as a single argument.
            payload = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(descriptor, JsonOpts)));
        }
        catch (Exception ex)
        {
            return FixResult.Fail("Could not prepare the fix: " + ex.Message);
        }

        Logger.Info("Fix requested: " + Describe(descriptor) + " (elevating)", "Fix");

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"{Arg} {payload} \"{resultPath}\"",
            };

            using var p = Process.Start(psi);
            if (p == null) return Cleanup(resultPath, FixResult.Fail("The fix could not be started."));

            if (!p.WaitForExit(ElevatedTimeoutMs))
            {
                Logger.Warn("Fix still running past timeout: " + Describe(descriptor), "Fix");
                // The result file is left in place on purpose, since the helper may still write
                // it; PruneStale removes it on a later run once it is older than fifteen minutes.
                return FixResult.Fail(
                    "The fix is taking longer than expected. Check it shortly, then run the scan again.");
            }

            // A result file from the helper wins; the exit code is only a fallback when no file
            // was written or it could not be parsed, and -1 from an unreadable code counts as
            // failure.
            var result = ReadResult(resultPath)
                ?? (SafeExitCode(p) == 0
                    ? FixResult.Ok("The fix completed.", null, null, false)
                    : FixResult.Fail("The fix did not complete."));

            Logger.Info($"Fix {(result.Success ? "succeeded" : "failed")}: {Describe(descriptor)} - {result.Message}"
                + (result.Before is null ? "" : $" (was: {result.Before}; now: {result.After})"), "Fix");

            return Cleanup(resultPath, result);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Logger.Info("Fix cancelled at the elevation prompt.", "Fix");
            return Cleanup(resultPath, FixResult.Fail("The change needs administrator approval, which was declined."));
        }
        catch (Exception ex)
        {
            Logger.Warn("Fix could not run: " + ex.Message, "Fix");
            return Cleanup(resultPath, FixResult.Fail("The fix could not run: " + ex.Message));
        }
    }

    /// <summary>
    /// Elevated side. Reached only via <see cref="Arg"/>; writes one JSON result.
    /// </summary>
    public static int RunFromDescriptor(string payloadBase64, string resultPath)
    {
        FixResult result;
        try
        {
            // Checked before the payload is read, so an unelevated launch with the argument writes
            // a failure and acts on nothing.
            if (!Elevation.IsElevated())
            {
                WriteResult(resultPath, FixResult.Fail("This fix must run with administrator rights."));
                return 1;
            }

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));
            var descriptor = JsonSerializer.Deserialize<FixDescriptor>(json);
            if (descriptor == null)
            {
                WriteResult(resultPath, FixResult.Fail("The fix instructions could not be read."));
                return 1;
            }

            result = RunElevatedSide(descriptor);
            Logger.Info($"Applied fix (elevated): {Describe(descriptor)} - {(result.Success ? "ok" : "failed")}: {result.Message}", "Fix");
        }
        catch (Exception ex)
        {
            result = FixResult.Fail("The fix could not be applied: " + ex.Message);
        }

        // Written on every path past the elevation check, including a decode or deserialise
        // exception, so the waiting side reads a reason instead of falling back to the exit code.
        WriteResult(resultPath, result);
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// The elevated side's checks before it acts: validate, refuse a dry run and any
    /// fix that must run as the signed-in user, then dispatch. This is the core of
    /// <see cref="RunFromDescriptor"/> without the argument and elevation plumbing.
    /// </summary>
    internal static FixResult RunElevatedSide(FixDescriptor descriptor)
    {
        var error = descriptor.Validate();
        if (error != null) return FixResult.Fail(error);

        if (descriptor.DryRun)
            return FixResult.Fail("A preview does not run with administrator rights.");

        // Defence in depth: per-user work must never run elevated.
        if (FixKinds.ElevationOf(descriptor.Kind) == FixElevation.MustBePerUser)
        {
            Logger.Warn("Refused an elevated per-user fix: " + Describe(descriptor), "Fix");
            return FixResult.Fail("This fix has to run as the signed-in user, so it was not applied.");
        }

        return Dispatch(descriptor);
    }

    private static FixResult Dispatch(FixDescriptor descriptor)
    {
        try
        {
            // Validated again here because Dispatch is reached from both sides, and the elevated
            // side gets its descriptor from a command line.
            var error = descriptor.Validate();
            if (error != null) return FixResult.Fail(error);

            if (descriptor.Kind == FixKind.GuidedOnly)
                return FixResult.Fail("This problem has no automatic fix.");

            var domain = FixKinds.DomainOf(descriptor.Kind);
            var handler = FixHandlers.For(domain);
            return handler == null
                ? FixResult.Fail("This problem has no automatic fix.")
                : handler.Run(descriptor);
        }
        catch (Exception ex)
        {
            return FixResult.Fail("The fix could not be completed: " + ex.Message);
        }
    }

    private static void WriteResult(string resultPath, FixResult result)
    {
        try
        {
            // A path outside the fixes folder is refused, so the argument cannot
            // redirect the write
            if (!IsAcceptableResultPath(resultPath))
            {
                Logger.Warn("Ignored a fix result path outside the fixes folder.", "Fix");
                return;
            }

            // CreateNew fails if the file already exists, so a result is never written over an
            // existing file; that failure is swallowed below like any other.
            using var fs = new FileStream(resultPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var sw = new StreamWriter(fs, new UTF8Encoding(false));
            sw.Write(JsonSerializer.Serialize(result, JsonOpts));
        }
        catch
        {
            // The runner times out to a plain message; never crash on a result write.
        }
    }

    /// <summary>
    /// True only for a ".result.json" file directly under the fixes folder; any other
    /// path, or one that cannot be resolved, is refused.
    /// </summary>
    internal static bool IsAcceptableResultPath(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Resolving first means a ".." segment cannot slip past the prefix test below; a path
            // that cannot be resolved throws and is refused.
            var full = Path.GetFullPath(path);
            if (!full.EndsWith(ResultSuffix, StringComparison.OrdinalIgnoreCase)) return false;
            // The trailing separator makes the prefix test match the folder itself, so a sibling
            // such as "fixes2\..." cannot pass just by sharing the leading characters.
            var dir = Path.GetFullPath(FixDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return false;
            // Nothing may follow the folder prefix but a file name: "fixes\sub\x.result.json" has
            // a separator after the prefix and is refused, which stops a write into subfolders.
            return full.IndexOf(Path.DirectorySeparatorChar, dir.Length) < 0;
        }
        catch
        {
            return false;
        }
    }

    private static FixResult? ReadResult(string resultPath)
    {
        try
        {
            if (File.Exists(resultPath))
                return JsonSerializer.Deserialize<FixResult>(File.ReadAllText(resultPath));
        }
        catch
        {
        }
        return null;
    }

    private static int SafeExitCode(Process p)
    {
        try
        {
            return p.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    private static FixResult Cleanup(string resultPath, FixResult result)
    {
        try
        {
            if (File.Exists(resultPath)) File.Delete(resultPath);
        }
        catch
        {
        }
        return result;
    }

    private static void PruneStale()
    {
        try
        {
            var cutoff = DateTime.UtcNow - StaleAfter;
            foreach (var file in Directory.EnumerateFiles(FixDir, "*" + ResultSuffix))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    internal static string Describe(FixDescriptor d) => d.Kind switch
    {
        FixKind.PrinterResumeOffline => "resume offline printer '" + d.Printer?.PrinterName + "'",
        FixKind.PrinterClearQueueRestartSpooler => "clear print queue + restart spooler",
        FixKind.PrinterCorrectTcpPortAddress =>
            $"repoint printer '{d.Printer?.PrinterName}' {d.Printer?.PreviousHostAddress} -> {d.Printer?.HostAddress}",
        FixKind.PrinterAddTcpIp => $"add TCP/IP printer '{d.Printer?.PrinterName}' at {d.Printer?.HostAddress} ({d.Printer?.DriverName})",
        FixKind.PrinterAddUnc => "reconnect shared printer '" + d.Printer?.Unc + "'",
        FixKind.ElevatedLaunchRegisterTask =>
            $"register elevated launch for '{d.ElevatedLaunch?.DisplayName}' running {d.ElevatedLaunch?.ExecutablePath} as {d.ElevatedLaunch?.UserAccount}",
        FixKind.ElevatedLaunchRemoveTask =>
            "remove elevated launch task '" + d.ElevatedLaunch?.TaskName + "'",
        _ => d.Kind.ToString(),
    };

}
