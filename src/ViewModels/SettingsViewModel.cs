/*
 * Copies a GlobalSettings into bindable fields when it is built, lets the settings dialog edit
 * them, and writes them back only when ApplyTo is called with a target object. SaveCommand and
 * CancelCommand change nothing themselves; they only raise RequestClose with true or false. Stored
 * passwords never reach the edit fields. Only flags saying whether one exists are kept, and a new
 * password typed into a Pending property replaces the stored one only when it is non-empty.
 * SnapshotSmtp builds a separate settings object from the SMTP fields as typed, leaving the source
 * untouched.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>Editable mirror of <see cref="GlobalSettings"/> for the settings dialog.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The source is kept only so SnapshotSmtp can fall back to the stored encrypted SMTP password
    /// when none is typed; ApplyTo writes to whatever object it is given.
    /// </summary>
    private readonly GlobalSettings _source;
    private bool _startWithWindows, _watchdogEnabled, _autoLogonEnabled, _autoUpdate, _portalEnabled, _portalAllowLan,
        _desktopNotifications, _emailAlertsEnabled, _smtpUseTls;
    private int _portalPort, _smtpPort, _defaultDelay, _stagger, _pollInterval, _backoffBase, _backoffMax, _crashLoopMax;
    private string _smtpHost = "", _smtpUser = "", _smtpFrom = "", _smtpTo = "";

    public SettingsViewModel(GlobalSettings s, IReadOnlyList<string> availableServices)
    {
        _source = s;
        AvailableServices = availableServices;
        _startWithWindows = s.StartWithWindows;
        _watchdogEnabled = s.WatchdogEnabled;
        _autoLogonEnabled = s.AutoLogonEnabled;
        _autoUpdate = s.AutoUpdate;
        _portalEnabled = s.WebPortalEnabled;
        _portalPort = s.WebPortalPort;
        _portalAllowLan = s.WebPortalAllowLan;
        // Only whether a hash exists is kept; the stored hash itself never reaches the edit
        // fields, and a new password goes through PendingPortalPassword.
        PortalHasPassword = !string.IsNullOrEmpty(s.WebPortalPasswordHash);
        _desktopNotifications = s.DesktopNotifications;
        _emailAlertsEnabled = s.EmailAlertsEnabled;
        _smtpHost = s.SmtpHost;
        _smtpPort = s.SmtpPort;
        _smtpUseTls = s.SmtpUseTls;
        _smtpUser = s.SmtpUser;
        _smtpFrom = s.SmtpFrom;
        _smtpTo = s.SmtpTo;
        SmtpHasPassword = !string.IsNullOrEmpty(s.SmtpPasswordEnc);
        _defaultDelay = s.DefaultPostRunningDelaySeconds;
        _stagger = s.LaunchStaggerSeconds;
        _pollInterval = s.PollIntervalSeconds;
        _backoffBase = s.BackoffBaseSeconds;
        _backoffMax = s.BackoffMaxSeconds;
        _crashLoopMax = s.CrashLoopMaxRetries;

        // Blank or whitespace-only names from the saved settings are skipped, so the dialog never
        // opens with empty rows; duplicates are kept here and removed in ApplyTo.
        foreach (var name in s.MonitoredServices.Where(n => !string.IsNullOrWhiteSpace(n))) MonitoredServices.Add(new ServiceRowViewModel(name));
        foreach (var r in s.Routines) Routines.Add(new RoutineRowViewModel(r));

        // Picks the first available service not already listed, comparing case-insensitively. For
        // example, with available [A, B] and an existing row "a", it adds B. When every name is
        // taken, it adds a row with an empty name, which ApplyTo drops unless the user fills it
        // in.
        AddServiceCommand = new RelayCommand(() => MonitoredServices.Add(new ServiceRowViewModel(
            AvailableServices.FirstOrDefault(a => MonitoredServices.All(m => !string.Equals(m.Name, a, StringComparison.OrdinalIgnoreCase))) ?? "")));
        // The row to remove arrives as the command parameter; a parameter of any other type is
        // ignored.
        RemoveServiceCommand = new RelayCommand(p => { if (p is ServiceRowViewModel row) MonitoredServices.Remove(row); });
        RemoveRoutineCommand = new RelayCommand(p => { if (p is RoutineRowViewModel row) Routines.Remove(row); });
        // Neither command applies or discards edits; RequestClose only reports which button was
        // pressed.
        SaveCommand = new RelayCommand(() => RequestClose?.Invoke(true));
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    /// <summary>
    /// True means Save and false means Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    // New passwords typed in the UI; written to the settings by ApplyTo.
    public string? PendingPortalPassword { get; set; }
    /// <summary>
    /// Null or empty means the existing password is kept, both in ApplyTo and in SnapshotSmtp when
    /// this value is passed as the typed password.
    /// </summary>
    public string? PendingSmtpPassword { get; set; }
    /// <summary>
    /// Both flags are set only in the constructor, so they describe the settings as loaded, not a
    /// password typed since.
    /// </summary>
    public bool PortalHasPassword { get; private set; }
    public bool SmtpHasPassword { get; private set; }

    /// <summary>Footer label with the current version.</summary>
    public string VersionText => "Version " + Services.UpdateService.CurrentVersionText;
    public IReadOnlyList<string> AvailableServices { get; }

    public bool StartWithWindows { get => _startWithWindows; set => SetProperty(ref _startWithWindows, value); }
    public bool WatchdogEnabled { get => _watchdogEnabled; set => SetProperty(ref _watchdogEnabled, value); }
    public bool AutoLogonEnabled { get => _autoLogonEnabled; set => SetProperty(ref _autoLogonEnabled, value); }
    public bool AutoUpdate { get => _autoUpdate; set => SetProperty(ref _autoUpdate, value); }
    public bool WebPortalEnabled { get => _portalEnabled; set => SetProperty(ref _portalEnabled, value); }
    public int WebPortalPort { get => _portalPort; set => SetProperty(ref _portalPort, value); }
    public bool WebPortalAllowLan { get => _portalAllowLan; set => SetProperty(ref _portalAllowLan, value); }
    public bool DesktopNotifications { get => _desktopNotifications; set => SetProperty(ref _desktopNotifications, value); }
    public bool EmailAlertsEnabled { get => _emailAlertsEnabled; set => SetProperty(ref _emailAlertsEnabled, value); }
    public string SmtpHost { get => _smtpHost; set => SetProperty(ref _smtpHost, value); }
    public int SmtpPort { get => _smtpPort; set => SetProperty(ref _smtpPort, value); }
    public bool SmtpUseTls { get => _smtpUseTls; set => SetProperty(ref _smtpUseTls, value); }
    public string SmtpUser { get => _smtpUser; set => SetProperty(ref _smtpUser, value); }
    public string SmtpFrom { get => _smtpFrom; set => SetProperty(ref _smtpFrom, value); }
    public string SmtpTo { get => _smtpTo; set => SetProperty(ref _smtpTo, value); }
    public int DefaultPostRunningDelaySeconds { get => _defaultDelay; set => SetProperty(ref _defaultDelay, value); }
    public int LaunchStaggerSeconds { get => _stagger; set => SetProperty(ref _stagger, value); }
    public int PollIntervalSeconds { get => _pollInterval; set => SetProperty(ref _pollInterval, value); }
    public int BackoffBaseSeconds { get => _backoffBase; set => SetProperty(ref _backoffBase, value); }
    public int BackoffMaxSeconds { get => _backoffMax; set => SetProperty(ref _backoffMax, value); }
    public int CrashLoopMaxRetries { get => _crashLoopMax; set => SetProperty(ref _crashLoopMax, value); }

    /// <summary>
    /// Filled by the constructor; ApplyTo turns these rows back into plain lists.
    /// </summary>
    public ObservableCollection<ServiceRowViewModel> MonitoredServices { get; } = new();
    public ObservableCollection<RoutineRowViewModel> Routines { get; } = new();

    public RelayCommand AddServiceCommand { get; }
    public RelayCommand RemoveServiceCommand { get; }
    public RelayCommand RemoveRoutineCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>SMTP settings as currently typed, without applying them.</summary>
    public GlobalSettings SnapshotSmtp(string typedPassword) => new()
    {
        SmtpHost = SmtpHost, SmtpPort = SmtpPort, SmtpUseTls = SmtpUseTls,
        SmtpUser = SmtpUser, SmtpFrom = SmtpFrom, SmtpTo = SmtpTo,
        SmtpPasswordEnc = string.IsNullOrEmpty(typedPassword) ? _source.SmtpPasswordEnc : Services.Secret.Protect(typedPassword),
    };

    /// <summary>Writes the edited values onto the source settings object (values clamped to safe ranges).</summary>
    public void ApplyTo(GlobalSettings s)
    {
        // Every field is overwritten from the edit values, with numbers clamped and text trimmed;
        // the pending passwords are the only values applied conditionally.
        s.StartWithWindows = StartWithWindows;
        s.WatchdogEnabled = WatchdogEnabled;
        s.AutoLogonEnabled = AutoLogonEnabled;
        s.AutoUpdate = AutoUpdate;
        s.WebPortalEnabled = WebPortalEnabled;
        // Clamps the port to 1024–65535, so 80 becomes 1024 and 70000 becomes 65535.
        s.WebPortalPort = Math.Clamp(WebPortalPort, 1024, 65535);
        s.WebPortalAllowLan = WebPortalAllowLan;
        // When no new portal password was typed, the existing stored hash is left unchanged.
        if (!string.IsNullOrEmpty(PendingPortalPassword)) Services.WebPortal.PortalAuth.SetPassword(s, PendingPortalPassword);
        s.DesktopNotifications = DesktopNotifications;
        s.EmailAlertsEnabled = EmailAlertsEnabled;
        // A null is treated as empty and surrounding spaces are removed before storing; the same
        // applies to the user, from and to fields below.
        s.SmtpHost = (SmtpHost ?? "").Trim();
        s.SmtpPort = Math.Clamp(SmtpPort, 1, 65535);
        s.SmtpUseTls = SmtpUseTls;
        s.SmtpUser = (SmtpUser ?? "").Trim();
        s.SmtpFrom = (SmtpFrom ?? "").Trim();
        s.SmtpTo = (SmtpTo ?? "").Trim();
        // Stores a non-empty typed password through Secret.Protect into SmtpPasswordEnc, the same
        // call SnapshotSmtp uses, so the two paths store the same form.
        if (!string.IsNullOrEmpty(PendingSmtpPassword)) s.SmtpPasswordEnc = Services.Secret.Protect(PendingSmtpPassword);
        // Trims each name, drops empty ones, and removes case-insensitive duplicates keeping the
        // first occurrence. For example, [" Spooler", "spooler", ""] becomes ["Spooler"].
        s.MonitoredServices = MonitoredServices.Select(r => (r.Name ?? "").Trim()).Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The routine list is replaced by the rows' Model objects in their current order, so
        // removed rows disappear from the settings.
        s.Routines = Routines.Select(r => r.Model).ToList();
        // Delays may be zero but not negative, for example -5 becomes 0; the poll interval,
        // backoff times and retry count below are floored at 1. No upper bound is applied to any
        // of them.
        s.DefaultPostRunningDelaySeconds = Math.Max(0, DefaultPostRunningDelaySeconds);
        s.LaunchStaggerSeconds = Math.Max(0, LaunchStaggerSeconds);
        s.PollIntervalSeconds = Math.Max(1, PollIntervalSeconds);
        s.BackoffBaseSeconds = Math.Max(1, BackoffBaseSeconds);
        s.BackoffMaxSeconds = Math.Max(1, BackoffMaxSeconds);
        s.CrashLoopMaxRetries = Math.Max(1, CrashLoopMaxRetries);
    }
}
