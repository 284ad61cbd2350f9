/*
 * Holds application-wide settings as mutable properties, each starting at a default that applies
 * until a saved value replaces it. The settings cover appearance and startup, licence acceptance,
 * update and profile feeds, an optional web portal, desktop and email alerts, monitored services
 * and routines. They also hold the timing values used for launching, polling, back-off, crash
 * loops and stopping apps.
 */
using System.Collections.Generic;

namespace AppDashboard.Models;

public sealed class GlobalSettings
{
    public string Theme { get; set; } = "Dark";
    public bool StartWithWindows { get; set; } = true;
    public bool AutoLogonEnabled { get; set; }

    public string EulaAcceptedVersion { get; set; } = "";
    public string EulaAcceptedUtc { get; set; } = "";
    public bool WatchdogEnabled { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public string UpdateFeedUrl { get; set; } = "https://releases.vendor.example/concierge/update.json";
    public int UpdateCheckIntervalHours { get; set; } = 6;
    public string ProfileFeedUrl { get; set; } = "https://releases.vendor.example/concierge/profiles.json";
    /// <summary>
    /// The web portal and its LAN access both default to off.
    /// </summary>
    public bool WebPortalEnabled { get; set; }
    public bool WebPortalAllowLan { get; set; }
    public int WebPortalPort { get; set; } = 8787;
    /// <summary>
    /// The portal password is held as a hash plus its salt, and both start empty.
    /// </summary>
    public string WebPortalPasswordHash { get; set; } = "";
    public string WebPortalPasswordSalt { get; set; } = "";
    public bool DesktopNotifications { get; set; } = true;
    public bool EmailAlertsEnabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    public string SmtpPasswordEnc { get; set; } = "";
    public string SmtpFrom { get; set; } = "";
    public string SmtpTo { get; set; } = "";
    /// <summary>
    /// Lists start as empty collections rather than null.
    /// </summary>
    public List<string> MonitoredServices { get; set; } = new();

    public List<Routine> Routines { get; set; } = new();
    public List<string> CollapsedSections { get; set; } = new();

    public int DefaultPostRunningDelaySeconds { get; set; } = 10;
    public int LaunchStaggerSeconds { get; set; } = 2;

    /// <summary>
    /// Except BackoffFactor, which is a multiplier, and CrashLoopMaxRetries, which is a count,
    /// these timing values are in seconds, as their names state.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 2;
    public int BackoffBaseSeconds { get; set; } = 2;
    public double BackoffFactor { get; set; } = 2.0;
    public int BackoffMaxSeconds { get; set; } = 300;
    public int CrashLoopMaxRetries { get; set; } = 5;
    public int CrashLoopWindowSeconds { get; set; } = 180;
    public int StabilizeSeconds { get; set; } = 30;
    public int LaunchTimeoutSeconds { get; set; } = 90;
    public int GracefulStopTimeoutSeconds { get; set; } = 10;
}
