using System;
using AppDashboard.Models;

namespace AppDashboard.Services
{
    /// <summary>
    /// Live state for one managed card. The UI's <c>ManagedAppViewModel</c> binds onto this via
    /// <see cref="Changed"/>.
    /// </summary>
    public sealed class AppRuntime
    {
        public AppRuntime(ManagedApp model, GlobalSettings settings)
        {
            Model = model;
            // Each card builds its own policy from the settings passed in at construction.
            Policy = new RestartPolicy(settings);
        }

        /// <summary>The durable, persisted definition.</summary>
        public ManagedApp Model { get; }

        /// <summary>One per card - isolates a looping app.</summary>
        public RestartPolicy Policy { get; }

        /// <summary>
        /// True when this card latched onto a program that was already running, rather
        /// than one it started itself.
        /// </summary>
        public bool Adopted { get; set; }

        /// <summary>
        /// A new card starts out Waiting and wanted running.
        /// </summary>
        public AppStatus Status { get; set; } = AppStatus.Waiting;

        public int? Pid { get; set; }
        public DateTime? RunningSince { get; set; }
        public string? Note { get; set; }
        public bool Desired { get; set; } = true;

        /// <summary>When the current post-launch grace began (for the timeout).</summary>
        public DateTime? StartingSince { get; set; }

        /// <summary>
        /// Why the last stop came up short, as <see cref="StopOutcome.Describe"/> puts it. It stands
        /// while the survivors keep running.
        /// </summary>
        public string? StopFailure { get; set; }

        /// <summary>
        /// The blocked-until value the blocked-transition reason has already been logged for
        /// (null if it hasn't been), so the reason is logged once per distinct marker rather
        /// than on every cycle. A re-asserted marker with a fresh expiry reads as a new
        /// transition, so it is still seen changing.
        /// </summary>
        public string? LoggedBlockKey { get; set; }

        /// <summary>Raised when the card's live state changes.</summary>
        public event Action? Changed;

        /// <summary>Raise <see cref="Changed"/> (whole-card refresh).</summary>
        public void Raise() => Changed?.Invoke();
    }
}
