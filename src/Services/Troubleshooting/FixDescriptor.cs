using System.Text.Json.Serialization;

namespace AppDashboard.Services.Troubleshooting
{
    /// <summary>What a printer fix's parameters are about.</summary>
    public sealed class PrinterFixArgs
    {
        public string? PrinterName { get; set; }
        public string? PortName { get; set; }
        public string? DriverName { get; set; }
        public string? HostAddress { get; set; }
        public string? PreviousHostAddress { get; set; }
        public int RawPort { get; set; }
        public string? Unc { get; set; }
    }

    /// <summary>
    /// What the elevated-launch parameters are about.
    ///
    /// These are the fields of the arguments the worker is built from — never a
    /// block of text it might read as a command.
    /// </summary>
    public sealed class ElevatedLaunchFixArgs
    {
        public string? AppId { get; set; }
        public string? DisplayName { get; set; }
        public string? TaskName { get; set; }
        public string? ExecutablePath { get; set; }
        public string? ConfiguredTarget { get; set; }
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public string? UserAccount { get; set; }
    }

    /// <summary>
    /// The structured fix instructions that cross the User→worker seam — a versioned,
    /// camelCase JSON envelope.
    /// </summary>
    /// <remarks>
    /// The worker builds what it does from these typed fields. The wire carries no
    /// command string, so there is nothing on it that names something to run.
    /// </remarks>
    public sealed class FixDescriptor
    {
        /// <summary>
        /// Only this exact version is accepted; older or newer envelopes are refused, not adapted.
        /// </summary>
        public const int CurrentSchemaVersion = 2;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public FixKind Kind { get; set; }
        public bool DryRun { get; set; }

        public PrinterFixArgs? Printer { get; set; }
        public ElevatedLaunchFixArgs? ElevatedLaunch { get; set; }


        /// <summary>
        /// Lists which payload objects are set, so Validate can demand exactly one that matches the
        /// kind.
        /// </summary>
        private IEnumerable<FixDomain> PresentPayloads()
        {
            if (Printer != null) yield return FixDomain.Printer;
            if (ElevatedLaunch != null) yield return FixDomain.ElevatedLaunch;
        }

        /// <summary>Returns a message naming the unsafe field, or null when valid.</summary>
        public string? Validate()
        {
            // Checks run from envelope to payload, so the first failing rule is the message
            // returned.
            if (SchemaVersion != CurrentSchemaVersion)
                return $"Unsupported fix descriptor version {SchemaVersion}.";
            if (!FixKinds.IsKnown(Kind))
                return "The fix instructions name an action this version does not have.";

            var expected = FixKinds.DomainOf(Kind);
            var present = PresentPayloads().ToList();

            // GuidedOnly must carry no payload at all; any attached parameters are rejected.
            if (Kind == FixKind.GuidedOnly)
            {
                if (present.Count != 0) return "Guided steps carry no parameters.";
                return null;
            }

            if (present.Count == 0) return "The fix instructions are missing their parameters.";
            if (present.Count > 1) return "The fix instructions carry parameters for more than one kind of fix.";
            // Example: Kind PrinterResumeOffline with only ElevatedLaunch set fails here, since its
            // domain is Printer.
            if (present[0] != expected) return "The fix instructions carry parameters that do not belong to that action.";

            if (expected == FixDomain.ElevatedLaunch)
                return ValidateElevatedLaunch();

            // Printer payloads get no field checks here beyond being present and matching the
            // kind.
            return null;
        }

        private string? ValidateElevatedLaunch()
        {
            var args = ElevatedLaunch!;
            if (string.IsNullOrWhiteSpace(args.AppId) || !AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.IsSafeAppId(args.AppId))
                return "The fix instructions do not name an application this version can act on.";

            // The task name must equal the one derived from the app id, compared case-sensitively,
            // so a payload cannot point at another app's task.
            var expectedTask = AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.TaskNameFor(args.AppId);
            if (!string.Equals(args.TaskName, expectedTask, StringComparison.Ordinal))
                return "The fix instructions name a scheduled task that is not this application's.";

            // Removing a task needs only the app id and task name; every other elevated-launch
            // kind also needs a program path and account.
            if (Kind == FixKind.ElevatedLaunchRemoveTask) return null;

            if (string.IsNullOrWhiteSpace(args.ExecutablePath) || string.IsNullOrWhiteSpace(args.UserAccount))
                return "The fix instructions are missing the program to run or the account to run it as.";

            return null;
        }
    }
}
