/*
 * Maps each fix kind to the payload it must carry and the privilege it needs, and tells defined
 * kinds from stray numbers; the descriptor's validation calls IsKnown, then DomainOf, to match the
 * kind against the payload present.
 */
using System.Text.Json.Serialization;

namespace AppDashboard.Services.Troubleshooting
{
    public static class FixKinds
    {
        /// <summary>
        /// Unlisted kinds, GuidedOnly included, map to None, so a new printer kind missing here
        /// would fail validation.
        /// </summary>
        public static FixDomain DomainOf(FixKind kind) => kind switch
        {
            FixKind.PrinterAddUnc or FixKind.PrinterRefreshSharedConnection
                or FixKind.PrinterResumeOffline or FixKind.PrinterClearQueueRestartSpooler
                or FixKind.PrinterCorrectTcpPortAddress
                or FixKind.PrinterAddTcpIp
                or FixKind.PrinterStartSpooler => FixDomain.Printer,

            FixKind.ElevatedLaunchRegisterTask or FixKind.ElevatedLaunchRemoveTask => FixDomain.ElevatedLaunch,

            _ => FixDomain.None,
        };


        /// <summary>
        /// Any kind not named, including an undefined value, falls to RequiresAdmin.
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
        /// Rejects numbers cast to FixKind that match no member.
        /// </summary>
        public static bool IsKnown(FixKind kind) => Enum.IsDefined(typeof(FixKind), kind);
    }
}
