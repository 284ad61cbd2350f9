using System.Text.Json.Serialization;

namespace AppDashboard.Services.Troubleshooting
{
    /// <summary>
    /// The named fix actions, plus the step-only diagnoses.
    ///
    /// A fix is an action the worker carries out. The results window only *names* one —
    /// from a fixed table in <see cref="FixKinds"/> — so no name that arrived over a
    /// System.Event Log event can reach a shell, a command line, or a file path.
    /// </summary>
    public enum FixKind
    {
        // Guided steps only — nothing runs.
        GuidedOnly = 0,

        // Hands-on printer fixes.
        PrinterAddUnc = 1,
        /// <summary>
        /// Numbers are fixed wire values in the JSON envelope; renumbering breaks descriptors
        /// already sent.
        /// </summary>
        PrinterRefreshSharedConnection = 2,
        PrinterSetDefault = 3,
        PrinterRemoveDeadQueue = 4,
        PrinterReinstallDriver = 5,
        PrinterRestartSpoolerAndRetry = 6,
        PrinterUpdatePortAddress = 7,

        // Hands-on fixes the Service Account applies.
        ElevatedLaunchInFlightRecovery = 20,
        ElevatedLaunchRemoveTask = 21,
    }

    /// <summary>
    /// Whose job a fix is. The two sides carry out different fixes and must never be
    /// asked to carry out each other's.
    /// </summary>
    public enum FixDomain
    {
        None,       // Guided steps only.
        Printer,    // Printer fixes.
        ElevatedLaunch,   // carried out by the Service Account
    }

    /// <summary>
    /// Whether a fix must be carried out by a process running as a person, with
    /// administrative rights, or by neither.
    ///
    /// <see cref="None"/> means the worker does nothing at all: the fix is a sentence
    /// the user is shown.
    /// </summary>
    public enum FixElevation
    {
        None,               // Guided steps only — nothing runs.
        MustBePerUser,      // The User, and only the User, can carry it out.
        RequiresAdmin,      // Needs administrative rights.
    }


    public static class FixKinds
    {
        /// <summary>
        /// Any kind not listed, including GuidedOnly, maps to None; a new kind must be added here
        /// or Validate will treat it as guided.
        /// </summary>
        public static FixDomain DomainOf(FixKind kind) => kind switch
        {
            FixKind.PrinterAddUnc or FixKind.PrinterRefreshSharedConnection
                or FixKind.PrinterSetDefault or FixKind.PrinterRemoveDeadQueue
                or FixKind.PrinterReinstallDriver
                or FixKind.PrinterRestartSpoolerAndRetry
                or FixKind.PrinterUpdatePortAddress => FixDomain.Printer,

            FixKind.ElevatedLaunchInFlightRecovery or FixKind.ElevatedLaunchRemoveTask => FixDomain.ElevatedLaunch,

            _ => FixDomain.None,
        };


        /// <summary>
        /// Only the two connection kinds run per-user; every other kind, including elevated-launch
        /// ones, is reported as needing admin.
        /// </summary>
        public static FixElevation ElevationOf(FixKind kind) => kind switch
        {
            FixKind.GuidedOnly => FixElevation.None,

            // Printer connections are per-user settings, so only the user can change them.
            FixKind.PrinterAddUnc or FixKind.PrinterRefreshSharedConnection => FixElevation.MustBePerUser,

            // The rest change the machine's setup.
            _ => FixElevation.RequiresAdmin,
        };


        /// <summary>
        /// Rejects integer values cast to FixKind that name no member, such as 99 read from JSON.
        /// </summary>
        public static bool IsKnown(FixKind kind) => Enum.IsDefined(typeof(FixKind), kind);
    }
}
