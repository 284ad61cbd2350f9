using System.IO;
using System.Security;
using System.Text;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Services.ElevatedLaunch;

/// <summary>
/// Registers and removes an app's elevated scheduled task, in the elevated worker
/// (<see cref="FixRunner.Arg"/>). The task is built from the descriptor's typed fields only.
/// </summary>
public sealed class ElevatedLaunchFixHandler : IFixHandler
{
    public FixDomain Domain => FixDomain.ElevatedLaunch;

    public FixResult Run(FixDescriptor descriptor)
    {
        var a = descriptor.ElevatedLaunch;
        if (a is null) return FixResult.Fail("The fix instructions are missing their parameters.");

        return descriptor.Kind switch
        {
            FixKind.ElevatedLaunchRegisterTask when descriptor.DryRun =>
                FixResult.Ok($"Would create the scheduled task \"{a.TaskName}\" to run {a.ExecutablePath} as {a.UserAccount} with administrator rights."),
            FixKind.ElevatedLaunchRegisterTask => Register(a),
            FixKind.ElevatedLaunchRemoveTask when descriptor.DryRun =>
                FixResult.Ok($"Would remove the scheduled task \"{a.TaskName}\"."),
            FixKind.ElevatedLaunchRemoveTask => Remove(a),
            _ => FixResult.Fail("This problem has no automatic fix."),
        };
    }

    /// <summary>Creates the task, or replaces one of the same name (/F).</summary>
    private static FixResult Register(ElevatedLaunchFixArgs a)
    {
        var xmlPath = Path.Combine(Path.GetTempPath(), "cc-elevated-" + Guid.NewGuid().ToString("n") + ".xml");
        try
        {
            // Encoding.Unicode matches the encoding="UTF-16" declaration inside the XML.
            File.WriteAllText(xmlPath, BuildTaskXml(a), Encoding.Unicode);
            var (exit, _, said) = ElevatedLaunchTask.Schtasks("/Create", "/TN", a.TaskName!, "/XML", xmlPath, "/F");
            return exit == 0
                ? FixResult.Ok($"The scheduled task \"{a.TaskName}\" runs {a.ExecutablePath} as {a.UserAccount} with administrator rights.")
                : FixResult.Fail("Windows did not create the scheduled task: " + said);
        }
        catch (Exception ex)
        {
            return FixResult.Fail("The scheduled task could not be prepared: " + ex.Message);
        }
        finally
        {
            try { if (File.Exists(xmlPath)) File.Delete(xmlPath); } catch { }
        }
    }

    private static FixResult Remove(ElevatedLaunchFixArgs a)
    {
        var (exit, _, said) = ElevatedLaunchTask.Schtasks("/Delete", "/TN", a.TaskName!, "/F");
        return exit == 0
            ? FixResult.Ok($"The scheduled task \"{a.TaskName}\" was removed.")
            : FixResult.Fail("Windows did not remove the scheduled task: " + said);
    }

    /// <summary>
    /// No trigger: the task runs only when the dashboard asks. InteractiveToken runs it in the
    /// account's own session, only while it is signed in, with no stored password;
    /// HighestAvailable gives it the account's administrator rights.
    /// </summary>
    private static string BuildTaskXml(ElevatedLaunchFixArgs a)
    {
        string Element(string name, string? value) =>
            string.IsNullOrWhiteSpace(value) ? "" : $"<{name}>{SecurityElement.Escape(value.Trim())}</{name}>";

        // Parallel lets a start go ahead while an earlier one is still counted as running; PT0S
        // lifts the time limit so Task Scheduler never ends the app; priority 4 is a normal
        // process priority (the default 7 is below normal).
        return
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    {Element("Description", "Clinic Concierge: starts " + a.DisplayName + " with administrator rights.")}
    <Author>Clinic Concierge</Author>
  </RegistrationInfo>
  <Principals>
    <Principal id=""Author"">
      {Element("UserId", a.UserAccount)}
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>4</Priority>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      {Element("Command", a.ExecutablePath)}
      {Element("Arguments", a.Arguments)}
      {Element("WorkingDirectory", a.WorkingDirectory)}
    </Exec>
  </Actions>
</Task>";
    }
}
