using System;
using System.IO;

namespace AppDashboard.Services
{
    /// <summary>
    /// Where State lives on disk. Resolved per user through the OS, so the same build runs unchanged
    /// from a thumb drive, from C:\ProgramData, or from a network share.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Marks an isolated TEST build's data folder. EMPTY in a production build.
        /// An isolated build keeps its own State under %APPDATA%\ClinicConcierge-Dev rather than the
        /// production data, so it can be exercised without restarting, stopping, or
        /// disturbing the running production Watcher.
        /// </summary>
        public const string BuildSuffix = "";   // PROD: blank until this becomes an isolated build

        /// <summary>
        /// The data folder both the WPF shells use. Under %APPDATA% a per-user shell needs
        /// nothing elevated to reach its own State.
        /// </summary>
        public const string DataFolder = "ClinicConcierge" + BuildSuffix;

        /// <summary>
        /// The Local\ prefix scopes the mutex to the session, so each logged-on user gets a
        /// separate single-instance lock.
        /// </summary>
        public const string SingleInstanceMutexName = @"Local\ClinicConcierge.SingleInstance" + BuildSuffix;
        public const string WatchdogTaskName = "Clinic Concierge Watchdog" + BuildSuffix;
        /// <summary>
        /// Every name carries the suffix, so a test build and production never share a mutex, a
        /// scheduled task or a data folder.
        /// </summary>
        public const string ElevatedTaskPrefix = "Clinic Concierge Elevated - " + BuildSuffix;

        /// <summary>%APPDATA%\ClinicConcierge - settings and config (roams with the profile).</summary>
        public static string Roaming =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolder);

        /// <summary>%LOCALAPPDATA%\ClinicConcierge - logs and window geometry (stays on this PC).</summary>
        public static string Local =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder);

        /// <summary>True only for the isolated TEST build - never in production.</summary>
        public static bool IsIsolatedBuild => BuildSuffix.Length > 0;
    }
}
