/*
 * Builds the text and visibility values for a dialog that asks the user to confirm launching an
 * app with administrator rights through a scheduled task. The constructor copies fixed values from
 * the ManagedApp and the caller's resolved path, account and task name into get-only properties.
 * The other properties are computed from those values on each read. StopNote and
 * NotAnAdminVisibility also query Elevation each time they are read.
 */
using AppDashboard.Models;
using AppDashboard.Services.Platform;
using System.Windows;

namespace AppDashboard.ViewModels;

public sealed class ElevatedLaunchConfirmViewModel : ObservableObject
{
    /// <summary>
    /// ResolvedPath, Account and TaskName come from the caller rather than from the app, so the
    /// dialog shows exactly what the caller passes in.
    /// </summary>
    public ElevatedLaunchConfirmViewModel(ManagedApp app, string resolvedPath, string account, string taskName)
    {
        AppName          = app.Name;
        ConfiguredTarget = app.LaunchTarget;
        ResolvedPath     = resolvedPath;
        Account          = account;
        TaskName         = taskName;
        // Null arguments become an empty string, so ArgumentsVisibility and the Arguments row never
        // see null from this field.
        Arguments        = app.Arguments ?? "";
    }

    public string AppName { get; }
    public string ConfiguredTarget { get; }
    public string ResolvedPath { get; }
    public string Account { get; }
    public string TaskName { get; }
    public string Arguments { get; }

    public string Title => "Let " + AppName + " start with administrator rights?";

    public Visibility ArgumentsVisibility =>
        string.IsNullOrWhiteSpace(Arguments) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Both paths are trimmed and compared case-insensitively, so "C:\Tools\App.exe " and
    /// "c:\tools\app.exe" hide the ResolutionNote, while "Z:\app.exe" against a full share path
    /// shows it.
    /// </summary>
    public Visibility ResolutionVisibility =>
        string.Equals(ResolvedPath.Trim(), ConfiguredTarget.Trim(),
            System.StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed : Visibility.Visible;

    public string ResolutionNote =>
        "Configured as " + ConfiguredTarget + ". A task started with administrator " +
        "rights does not inherit this account's drive mappings, so the share is written out in full.";

    public string ExposureNote =>
        "Anyone who can replace that file can run their own program as an administrator " +
        "on this PC. Approve this only for a program you trust, in a location you control.";

    /// <summary>
    /// Picks between its two texts by calling Elevation.IsElevated on every read.
    /// </summary>
    public string StopNote =>
        Elevation.IsElevated()
            ? "Concierge is running with administrator rights here, so Stop and Restart will keep working for this app."
            : "Concierge will no longer be able to stop or restart this app: " +
              "Windows does not let a program without administrator rights close one that has them.";

    public string NotAnAdminNote =>
        "This account does not appear to be a local administrator. A scheduled task " +
        "cannot grant rights the account does not have, so this probably will not fix " +
        "the app. Concierge measures the app's rights after it starts and will say so " +
        "on the tile if they did not take.";

    /// <summary>
    /// Shown only when Elevation.LooksLikeAnAdministratorAccount returns false, which is when
    /// NotAnAdminNote applies.
    /// </summary>
    public Visibility NotAnAdminVisibility =>
        Elevation.LooksLikeAnAdministratorAccount() ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Puts TaskName and Account into the text exactly as they were passed to the constructor.
    /// </summary>
    public string MechanismNote =>
        $"Concierge registers a scheduled task named \"{TaskName}\" that runs this program as {Account}, " +
        "only while that account is signed in, with no trigger of its own. After this, the program above " +
        "is fixed: editing the app in Concierge cannot change what the task runs, and pointing it somewhere " +
        "else needs an administrator to approve it again.";
}
