using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using AppDashboard.Models;

namespace AppDashboard.Services.Routines;

/// <summary>
/// Maps Routines onto Windows Task Scheduler so they run on schedule whether or not the app is open.
///
/// A Routine is one guided form, but many actions are plain shell commands (restart, shut down, stop/start
/// a service, clear a queue), so it stays a single ordered action list: each enabled routine becomes one task
/// whose action is a generated batch file that replays the phases in order. There is no scheduler service to
/// install or keep running.
/// </summary>
public static class RoutineScheduler
{
    /// <summary>
    /// Task names are this prefix plus the routine Id. A changed Id deletes the old task and
    /// creates a new one.
    /// </summary>
    public const string TaskPrefix = "Clinic Concierge Routine - ";
    private static readonly string Dir = Path.Combine(AppPaths.Roaming, "routines");
    private static readonly string StatePath = Path.Combine(Dir, "state.json");
    private static readonly string SyncBatchPath = Path.Combine(Dir, "_sync.cmd");
    // Admin routines run from a copy under Program Files, where only administrators can write, so
    // no unelevated process can change what an elevated task runs.
    private static readonly string AdminDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppPaths.DataFolder, "routines");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly (string Key, string DayElement)[] DayMap =
    {
        ("MON", "Monday"), ("TUE", "Tuesday"), ("WED", "Wednesday"), ("THU", "Thursday"),
        ("FRI", "Friday"), ("SAT", "Saturday"), ("SUN", "Sunday")
    };

    private static string TaskName(string id) => TaskPrefix + id;
    private static string ScriptPath(string id) => Path.Combine(Dir, id + ".cmd");
    private static string AdminScriptPath(string id) => Path.Combine(AdminDir, id + ".cmd");
    private static string XmlPath(string id) => Path.Combine(Dir, id + ".xml");

    /// <summary>Reconciles the installed tasks with the desired (enabled, non-empty) routines.</summary>
    public static RoutineSyncResult Sync(IReadOnlyList<Routine> routines)
    {
        // Any exception returns Failed without saving state, so the next Sync retries the whole
        // reconciliation.
        try
        {
            Directory.CreateDirectory(Dir);
            var user = CurrentUser();
            var desired = routines.Where(r => r.Enabled && r.Actions.Count > 0).ToList();

            // State records what the last successful sync installed. Removals are computed from
            // it, not read back from Task Scheduler.
            var state = LoadState();
            if (desired.Count == 0 && state.Tasks.Count == 0)
                return RoutineSyncResult.NoChange; // never had a task; do not summon UAC just to remove nothing

            var signature = Signature(desired, user);
            if (signature == state.Signature)
                return RoutineSyncResult.NoChange; // unchanged routines never re-register or re-prompt

            // Tasks installed last time whose routine is now disabled, emptied or gone.
            var removed = state.Tasks.Where(t => desired.All(d => d.Id != t.Id)).ToList();
            // Admin tasks are registered with HighestAvailable, so removing or re-creating one
            // that was installed as an admin task also runs the batch elevated.
            bool elevate = desired.Any(r => r.NeedsAdmin) || state.Tasks.Any(t => t.NeedsAdmin);

            foreach (var r in desired)
            {
                // Every desired routine is rewritten, not only changed ones, because the batch
                // re-creates them all with /F.
                File.WriteAllText(ScriptPath(r.Id), BuildScript(r));
                // Encoding.Unicode matches the encoding="UTF-16" declaration inside the XML.
                File.WriteAllText(XmlPath(r.Id), BuildTaskXml(r, user), Encoding.Unicode);
            }

            // Deletes run before creates. Only a failing copy or create aborts the batch with exit
            // code 1.
            // A delete of a task that is already gone does not stop it.
            var cmds = new List<string>();
            foreach (var t in removed)
            {
                cmds.Add($"schtasks /Delete /TN \"{TaskName(t.Id)}\" /F");
                if (t.NeedsAdmin) cmds.Add($"del /q \"{AdminScriptPath(t.Id)}\" 2>nul");
            }
            foreach (var r in desired)
            {
                // The elevated batch copies an admin routine's script to where its task runs it.
                if (r.NeedsAdmin)
                {
                    cmds.Add($"if not exist \"{AdminDir}\" mkdir \"{AdminDir}\"");
                    cmds.Add($"copy /y \"{ScriptPath(r.Id)}\" \"{AdminScriptPath(r.Id)}\" >nul || exit /b 1");
                }
                cmds.Add($"schtasks /Create /TN \"{TaskName(r.Id)}\" /XML \"{XmlPath(r.Id)}\" /F || exit /b 1");
            }

            // The trailing exit /b 0 keeps the result independent of the deletes' own exit codes.
            // cmd reads a batch file in the console code page, and chcp 65001 makes that UTF-8,
            // the encoding File.WriteAllText uses, so paths with non-ASCII letters survive.
            var batch = "@echo off\r\nchcp 65001 >nul\r\n" + string.Join("\r\n", cmds) + "\r\nexit /b 0\r\n";
            File.WriteAllText(SyncBatchPath, batch);

            // State is not saved on failure, so the old signature stays and the next Sync tries
            // again.
            if (!RunSyncBatch(SyncBatchPath, elevate))
            {
                Logger.Warn(elevate
                    ? "Could not schedule routines (elevation was declined or schtasks failed)."
                    : "Could not schedule routines (schtasks failed).", "Routines");
                return RoutineSyncResult.Failed;
            }

            // A removed routine's script and XML are deleted only after the task that runs them is
            // gone.
            foreach (var t in removed)
            {
                TryDelete(ScriptPath(t.Id));
                TryDelete(XmlPath(t.Id));
            }

            // Saved only after schtasks succeeded. This is what lets the signature check skip
            // later runs.
            SaveState(new SyncState
            {
                Signature = signature,
                Tasks = desired.Select(r => new StateTask { Id = r.Id, NeedsAdmin = r.NeedsAdmin }).ToList()
            });

            Logger.Info($"Synced {desired.Count} routine task(s)" + (removed.Count > 0 ? $", removed {removed.Count}" : ""), "Routines");
            return RoutineSyncResult.Synced;
        }
        catch (Exception ex)
        {
            Logger.Error("Routine sync failed: " + ex.Message, "Routines");
            return RoutineSyncResult.Failed;
        }
    }

    private static string CurrentUser()
    {
        try
        {
            return WindowsIdentity.GetCurrent().Name; // DOMAIN\user
        }
        catch
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }
    }

    // ---------------- per-routine script ----------------

    /// <summary>Replays a routine's phases in order as real commands. Every step is best-effort.</summary>
    private static string BuildScript(Routine r)
    {
        var sb = new StringBuilder();
        sb.Append("@echo off\r\n");
        // OneLine keeps a multi-line name inside the rem line. A raw newline would start a new
        // batch command.
        sb.Append("rem Clinic Concierge routine: ").Append(OneLine(r.Name)).Append("\r\n");

        foreach (var a in r.Actions)
        {
            // Unknown action types add no line. No step's result is checked, so the batch runs
            // every step even after one fails.
            switch (a.Type)
            {
                case "RestartComputer":
                    // The 60-second delay shows the signed-in user the warning text before the PC
                    // goes down.
                    sb.Append("shutdown /r /t 60 /c \"Clinic Concierge scheduled restart. Save your work; this PC restarts in 60 seconds.\"\r\n");
                    break;
                case "ShutdownComputer":
                    sb.Append("shutdown /s /t 60 /c \"Clinic Concierge scheduled shutdown. Save your work; this PC shuts down in 60 seconds.\"\r\n");
                    break;
                case "RestartService":
                    // Quotes are removed so the name cannot close the quoted argument. An empty
                    // name emits nothing.
                    var svc = (a.ServiceName ?? "").Replace("\"", "").Trim();
                    if (svc.Length > 0)
                    {
                        // In a batch file % starts a variable expansion, and %% is a literal
                        // percent.
                        svc = svc.Replace("%", "%%");
                        // stop then start as separate commands; each fails soft inside the batch
                        sb.Append("net stop \"").Append(svc).Append("\" /y\r\n");
                        sb.Append("net start \"").Append(svc).Append("\"\r\n");
                    }
                    break;
                case "ClearPrintQueue":
                    foreach (var line in Printers.PrinterOps.ClearQueueCommandLines)
                        sb.Append(line).Append("\r\n");
                    break;
            }
        }

        return sb.ToString();
    }

    private static string OneLine(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

    // ---------------- Task Scheduler XML ----------------

    private static string BuildTaskXml(Routine r, string user)
    {
        var (h, m) = ParseTime(r.Time);
        // Only the time of day matters, because the start boundary is a fixed past date. For
        // example, Time "7:5" gives T07:05:00.
        var boundary = $"2020-01-01T{h:D2}:{m:D2}:00"; // local time, no offset (task is local)

        // No days selected means every day. Otherwise the trigger is weekly on the listed days.
        string trigger = r.Days.Count == 0
            ? "<CalendarTrigger><StartBoundary>" + boundary + "</StartBoundary><Enabled>true</Enabled>" +
              "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>"
            : $"<CalendarTrigger><StartBoundary>{boundary}</StartBoundary><Enabled>true</Enabled>" +
              $"<ScheduleByWeek><DaysOfWeek>{DaysXml(r.Days)}</DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek></CalendarTrigger>";

        // InteractiveToken = the user's own session, no stored password. HighestAvailable requests
        // elevation only when the routine needs it.
        var runLevel = r.NeedsAdmin ? "HighestAvailable" : "LeastPrivilege";

        // The task runs cmd.exe /c "<script>", an admin routine's from its copy under Program
        // Files. Quote the script path as cmd expects; XML-escape everything.
        var args = SecurityElement.Escape($"/c \"{(r.NeedsAdmin ? AdminScriptPath(r.Id) : ScriptPath(r.Id))}\"");
        // Escaping keeps characters like & or < in the account name from breaking the XML.
        var author = SecurityElement.Escape(user);
        var description = SecurityElement.Escape("Clinic Concierge routine: " + OneLine(r.Name));

        // IgnoreNew skips a trigger while the previous run is still going. StartWhenAvailable
        // false means a time missed while the PC was off is not run later. PT1H lets Task
        // Scheduler end a run after one hour.
        return
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>{description}</Description>
    <Author>Clinic Concierge</Author>
  </RegistrationInfo>
  <Triggers>{trigger}</Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{author}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>{runLevel}</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
    <Priority>7</Priority>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>cmd.exe</Command>
      <Arguments>{args}</Arguments>
    </Exec>
  </Actions>
</Task>";
    }

    private static string DaysXml(IEnumerable<string> days)
    {
        // Input is trimmed and upper-cased, and the set drops duplicates: {"sun", " Mon", "mon"}
        // gives <Monday/><Sunday/>.
        var wanted = new HashSet<string>(days.Select(d => (d ?? "").Trim().ToUpperInvariant()));
        var sb = new StringBuilder();
        // Walking DayMap rather than the input emits days in Monday-to-Sunday order and ignores
        // unknown keys.
        foreach (var (key, el) in DayMap)
        {
            if (wanted.Contains(key))
                sb.Append('<').Append(el).Append("/>");
        }
        // Guard against an entry that matched nothing (never emit invalid XML).
        if (sb.Length == 0) sb.Append("<Monday/>");
        return sb.ToString();
    }

    private static (int H, int M) ParseTime(string? time)
    {
        var parts = (time ?? "").Split(':');
        int h = 2, m = 0; // default for an unparseable time
        // Only "H:M" is accepted. Out-of-range parts are clamped ("25:70" becomes 23:59). Anything
        // else ("7", "7:30:00", "") runs at 02:00.
        if (parts.Length == 2 && int.TryParse(parts[0], out var ph) && int.TryParse(parts[1], out var pm))
        {
            h = Math.Clamp(ph, 0, 23);
            m = Math.Clamp(pm, 0, 59);
        }
        return (h, m);
    }

    // ---------------- running schtasks ----------------

    /// <summary>Runs the generated batch. Non-elevated: synchronously with captured output. Elevated: a
    /// hidden UAC-prompted cmd. UseShellExecute is required for the runas verb, and a process can't redirect
    /// output while using the shell, so the elevated run can only be waited on.</summary>
    private static bool RunSyncBatch(string batchPath, bool elevated)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + batchPath + "\"",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // With runas only the exit code comes back. A declined UAC prompt makes Process.Start
            // throw, which the catch below reports as failure.
            if (elevated)
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            else
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }

            using var p = Process.Start(psi);
            if (p == null) return false;
            if (!elevated)
            {
                // Output is read to the end before waiting. Only stderr is logged.
                var err = p.StandardError.ReadToEnd();
                p.StandardOutput.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(err)) Logger.Warn(err.Trim(), "Routines");
            }
            // If cmd is still running after 60 s, reading ExitCode throws and the catch reports
            // failure.
            p.WaitForExit(60000);
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn("schtasks sync could not run: " + ex.Message, "Routines");
            return false;
        }
    }

    // ---------------- idempotency state ----------------

    /// <summary>A stable fingerprint of the desired routines, so an unchanged set is never re-registered
    /// (or re-prompted for).</summary>
    private static string Signature(IReadOnlyList<Routine> desired, string user)
    {
        var sb = new StringBuilder();
        // The "v1" prefix and the user are hashed, so changing the format or running under another
        // account re-registers everything once.
        sb.Append("v1|").Append(user).Append('|');
        // Sorting by Id, and days by value, makes the hash independent of list order. Action order
        // is kept because the script replays it.
        foreach (var r in desired.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            var (h, m) = ParseTime(r.Time);
            // The name is hashed because it appears in the script and task description. Time is
            // hashed after ParseTime, so "7:05" and "07:05" match.
            sb.Append(r.Id).Append(';').Append(OneLine(r.Name)).Append(';').Append(h).Append(':').Append(m).Append(';');
            sb.Append(string.Join(",", r.Days.Select(d => (d ?? "").ToUpperInvariant()).OrderBy(d => d, StringComparer.Ordinal))).Append(';');
            foreach (var a in r.Actions) sb.Append(a.Type).Append(':').Append(a.ServiceName ?? "").Append('|');
            sb.Append('#');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private sealed class SyncState
    {
        public string Signature { get; set; } = "";
        public List<StateTask> Tasks { get; set; } = new();
    }

    private sealed class StateTask
    {
        public string Id { get; set; } = "";
        public bool NeedsAdmin { get; set; }
    }

    /// <summary>
    /// A missing or unreadable file yields empty state: no signature to match and no known tasks to
    /// remove.
    /// </summary>
    private static SyncState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StatePath), JsonOpts) ?? new SyncState();
        }
        catch { }
        return new SyncState();
    }

    private static void SaveState(SyncState state)
    {
        // A failed save only logs. The next Sync sees the old signature and runs schtasks again.
        try { File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOpts)); }
        catch (Exception ex) { Logger.Warn("Could not save routine sync state: " + ex.Message, "Routines"); }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
