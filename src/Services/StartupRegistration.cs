using Microsoft.Win32;

namespace AppDashboard.Services;

/// <summary>
/// Starts Clinic Concierge when this user signs in, through the user's own Run key (no
/// administrator rights needed).
/// </summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The Run value carries the data folder's name, so a test build never shares it.</summary>
    private const string ValueName = AppPaths.DataFolder;

    /// <summary>
    /// Writes or removes the Run value for this program file. Only a change is logged; a failure
    /// is logged and otherwise ignored.
    /// </summary>
    public static void Apply(bool startWithWindows)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            object? current = key.GetValue(ValueName);
            if (startWithWindows)
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe))
                {
                    Logger.Warn("Could not set Clinic Concierge to start with Windows: the program's path is unknown.", "Startup");
                    return;
                }
                var command = "\"" + exe + "\"";
                if (string.Equals(current as string, command, StringComparison.OrdinalIgnoreCase)) return;
                key.SetValue(ValueName, command);
                Logger.Info("Clinic Concierge will start when you sign in to Windows.", "Startup");
            }
            else if (current is not null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                Logger.Info("Clinic Concierge will no longer start when you sign in to Windows.", "Startup");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not change whether Clinic Concierge starts with Windows: " + ex.Message, "Startup");
        }
    }
}
