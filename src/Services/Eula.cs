using System;
using AppDashboard.Models;

namespace AppDashboard.Services
{
    /// <summary>
    /// The copy of the EULA this build was accepted against.
    /// <para>
    /// Versioned on the copy rather than on the app's own version, because a once-per-upgrade
    /// re-prompt for every PC would be ignored, while a re-prompt that means
    /// "the agreement genuinely changed" is something a person will actually read.
    /// </para>
    /// </summary>
    public static class Eula
    {
        /// <summary>
        /// The copy version. Bump it ONLY when the EULA text changes in a way a person
        /// should be asked about again - never for an ordinary software update.
        /// </summary>
        public const string CurrentVersion = "1.0";

        /// <summary>The full text, shown on the consent screen and linked afterwards.</summary>
        public const string PolicyUrl = "https://vendor.example/software/clinic-concierge/eula/";

        /// <summary>
        /// Only an exact ordinal match counts. A null or older recorded version reads as not
        /// accepted, so bumping CurrentVersion asks everyone again.
        /// </summary>
        public static bool IsAccepted(GlobalSettings s) =>
            string.Equals(s.EulaAcceptedVersion, CurrentVersion, StringComparison.Ordinal);

        public static void RecordAcceptance(GlobalSettings s)
        {
            s.EulaAcceptedVersion = CurrentVersion;
            // The "o" format gives a culture-independent UTC stamp that parses back exactly.
            s.EulaAcceptedUtc = DateTime.UtcNow.ToString("o");
        }
    }
}
