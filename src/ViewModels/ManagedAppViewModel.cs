using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Platform;

namespace AppDashboard.ViewModels;

/// <summary>
/// View model for one tile. It reads everything live from the runtime and model and keeps only icon
/// state of its own, so a runtime change just re-raises every binding.
/// </summary>
public sealed class ManagedAppViewModel : ObservableObject
{
    private readonly AppRuntime _rt;
    private readonly Supervisor _sup;
    private readonly Action<ManagedAppViewModel> _configure;

    /// <summary>How often we re-ask which icon the running app should show
    /// (see <see cref="IconSource"/>). Only meaningful while it is up.</summary>
    private static readonly TimeSpan IconProbeInterval = TimeSpan.FromSeconds(10);

    private ImageSource? _icon;
    private string? _iconKey;

    /// <summary>The icon source currently in use, once it has been settled. Cached so that
    /// it is resolved once and no longer asked for.</summary>
    private string? _resolvedIconSource;

    private DateTime _lastIconProbeUtc = DateTime.MinValue;

    /// <summary>
    /// Tooltip for Restart and Stop when they are not available.
    /// </summary>
    private const string ControlBlockedReason =
        "This app runs with administrator rights and Concierge does not, so Windows will not let it " +
        "stop the app. Close it from the app itself, or from Task Manager started as administrator.";

    public ManagedAppViewModel(AppRuntime rt, Supervisor sup, Action<ManagedAppViewModel> configure)
    {
        _rt = rt;
        _sup = sup;
        _configure = configure;

        _rt.Changed += OnRuntimeChanged;

        // Each CanExecute reads the same Can* property the buttons use, so the button state and
        // the command never disagree.
        RestartCommand = new RelayCommand(() => _sup.RequestRestart(_rt), () => CanRestart);
        StopCommand = new RelayCommand(() => _sup.RequestStop(_rt), () => CanStop);
        StartCommand = new RelayCommand(() => _sup.RequestStart(_rt), () => CanStart);
        ConfigureCommand = new RelayCommand(() => _configure(this));
    }

    public AppRuntime Runtime => _rt;
    public ManagedApp Model => _rt.Model;

    public string Name => Model.Name;
    public string Exe => System.IO.Path.GetFileName(Model.LaunchTarget);

    public ImageSource? Icon
    {
        get
        {
            var source = IconSource();
            // The image is reloaded only when the source string changes. A null key, as after
            // ResetIcon, forces a reload even when the source is the same.
            if (_iconKey != source) { _icon = AppIconProvider.Get(source); _iconKey = source; }
            return _icon;
        }
    }

    /// <summary>
    /// What the tile should draw its icon from. For a launch target that is not a command
    /// script this is simply the launch target.
    ///
    /// A .cmd or .bat target with a process to watch gets its icon from the running process
    /// once the app is up, rather than from the script that was configured.
    ///
    /// Only while it is up, and only every so often: while it is stopped the configured target
    /// is the best there is.
    /// </summary>
    private string IconSource()
    {
        // Once settled, no more probes happen until ResetIcon.
        if (_resolvedIconSource != null) return _resolvedIconSource;

        // A missing launch target is treated as an empty path, so the extension check below yields
        // no script.
        var configured = Model.LaunchTarget ?? "";

        var ext = System.IO.Path.GetExtension(configured);
        var runsThroughACommandFile =
            ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".bat", StringComparison.OrdinalIgnoreCase);

        // A target that is not a command script has no script between it and its window.
        // A managed app with no process to watch has nothing to follow.
        if (!runsThroughACommandFile || string.IsNullOrWhiteSpace(Model.WatchProcessName))
        {
            _resolvedIconSource = configured;
            return configured;
        }

        // Not up: the configured target is as good as anything.
        if (_rt.Status != AppStatus.Running) return configured;

        // It is up. The attempt is recorded whether or not it comes back with anything, so
        // it is not repeated on every refresh.
        var now = DateTime.UtcNow;
        // There is at most one probe per IconProbeInterval. Between probes the configured target
        // stands in.
        if (now - _lastIconProbeUtc < IconProbeInterval) return configured;
        _lastIconProbeUtc = now;

        var running = AppIconProvider.SourceFor(Model);
        // Only a result that differs from the configured target, ignoring case, is kept. A match
        // leaves the source open, so a later probe can still find the running process's icon.
        if (!string.Equals(running, configured, StringComparison.OrdinalIgnoreCase))
            _resolvedIconSource = running;

        return running;
    }

    /// <summary>
    /// Drops anything decided about the icon, so the next read settles it from scratch.
    /// </summary>
    public void ResetIcon()
    {
        // Clearing all three makes the next Icon read probe at once and reload the image.
        _resolvedIconSource = null;
        _lastIconProbeUtc = DateTime.MinValue;
        _iconKey = null;
    }

    public AppStatus Status => _rt.Status;

    public string StatusLabel => _rt.Status switch
    {
        AppStatus.Running => "Running",
        AppStatus.Starting => "Starting…",
        AppStatus.Stopping => "Stopping…",
        AppStatus.Stopped => "Stopped",
        AppStatus.Backoff => "Retrying…",
        AppStatus.Failed => "Failed",
        AppStatus.Waiting => "Waiting",
        _ => "Unknown",
    };

    public Brush StatusBrush => Palette.Fill(ToneOf(_rt.Status));
    public Brush StatusBgBrush => Palette.Tint(ToneOf(_rt.Status));
    public Brush StatusInkBrush => Palette.Ink(ToneOf(_rt.Status));
    /// <summary>
    /// The stripe uses the same fill as the status dot.
    /// </summary>
    public Brush StripeBrush => Palette.Fill(ToneOf(_rt.Status));

    /// <summary>
    /// Short extra text for the tile: only shown while the app is waiting.
    /// </summary>
    public string MetaText => _rt.Status == AppStatus.Waiting ? "gated" : "";

    /// <summary>
    /// The status pill in full: the label, plus the process id while it is running.
    /// </summary>
    public string StatusTooltip => _rt.Status == AppStatus.Running && _rt.Pid is int pid
        ? $"{StatusLabel} · process id {pid}"
        : StatusLabel;

    /// <summary>
    /// Adopted apps never show a note, even when the runtime has one.
    /// </summary>
    public string Note => _rt.Adopted ? "" : (_rt.Note ?? "");

    public Visibility NoteVisibility => string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible;

    public bool AutoRestartActive => Model.AutoRestart;
    public bool ForceKillActive => Model.StopBehavior == StopBehavior.ForceTerminate;
    public bool AdoptedActive => _rt.Adopted;
    public bool DependenciesActive => Model.Dependencies.Count > 0;
    public bool NeedsAdminActive => Model.NeedsAdmin;

    public Brush AutoRestartBrush => FlagBrush(AutoRestartActive);
    public Brush ForceKillBrush => FlagBrush(ForceKillActive);
    public Brush AdoptedBrush => FlagBrush(AdoptedActive);
    public Brush DependenciesBrush => FlagBrush(DependenciesActive);
    public Brush NeedsAdminBrush => FlagBrush(NeedsAdminActive);

    public string NeedsAdminTooltip => NeedsAdminActive
        ? (ControlBlocked
            ? "Starts with administrator rights, through a scheduled task. Concierge runs without them, so " +
              "it cannot stop or restart this app while it is running."
            : "Starts with administrator rights, through a scheduled task")
        : "Starts with this account's normal rights";
    public string AutoRestartTooltip => AutoRestartActive
        ? "Restarts automatically if it stops unexpectedly"
        : "Does not restart on its own; use the Restart button";
    public string ForceKillTooltip => ForceKillActive
        ? "Stopped by force-closing it (it ignores a polite close)"
        : "Asked to close politely when stopped";
    public string AdoptedTooltip => AdoptedActive
        ? "Was already running when Concierge started; it is being watched, not launched by us"
        : "Launched by Concierge";
    public string DependencyCountText => Model.Dependencies.Count > 0 ? Model.Dependencies.Count.ToString() : "";
    public string DependenciesTooltip => Model.Dependencies.Count == 0
        ? "Starts without waiting for anything"
        : "Waits for: " + string.Join(", ", Model.Dependencies.Select(d => d.ServiceName));

    private static Brush FlagBrush(bool active) => active ? Palette.AccentInk : Palette.Faint;

    /// <summary>
    /// The app needs administrator rights and Concierge runs without them, so Windows will not
    /// let it be stopped or restarted from here.
    ///
    /// When Concierge itself runs elevated this is false and control is restored in full.
    /// </summary>
    private bool ControlBlocked => Model.NeedsAdmin && !Elevation.IsElevated();

    /// <summary>Whether the app is up in any way worth stopping.</summary>
    private bool Live => _rt.Status is AppStatus.Running or AppStatus.Starting or AppStatus.Backoff;

    /// <summary>Whether a restart is on offer at all, ignoring control rights.</summary>
    private bool RestartOffered => !_sup.Maintenance &&
        _rt.Status is AppStatus.Running or AppStatus.Stopped or AppStatus.Failed;

    /// <summary>Whether a stop is on offer at all, ignoring control rights.</summary>
    private bool StopOffered => !_sup.Maintenance && _rt.Status is AppStatus.Running or AppStatus.Starting;

    // Restart is offered while it is up and after it has stopped or failed.
    // ControlBlocked only takes it away while the app is still live: an administrator app
    // that is no longer up keeps its button.
    public bool CanRestart => RestartOffered && (!ControlBlocked || !Live);
    /// <summary>
    /// StopOffered only holds while Running or Starting, which are both live, so a blocked app can
    /// never be stopped from here.
    /// </summary>
    public bool CanStop => StopOffered && !ControlBlocked;
    /// <summary>
    /// Start is only on offer from Stopped. A Failed app gets Restart instead.
    /// </summary>
    public bool CanStart => !_sup.Maintenance && _rt.Status == AppStatus.Stopped;

    // Restart/Stop/Start take up space only when on offer; otherwise they collapse.
    public Visibility RestartVisibility => RestartOffered ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Visibility follows the Offered properties, not the Can properties, so a button that is only
    /// blocked stays on screen, disabled, with its reason tooltip.
    /// </summary>
    public Visibility StopVisibility => StopOffered ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StartVisibility => CanStart ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A visible, disabled Restart or Stop can only be the blocked case, because maintenance and
    /// other statuses collapse the button. That is why the fallback is always ControlBlockedReason.
    /// </summary>
    public string RestartTooltip => CanRestart
        ? "Stop it and start it again"
        : ControlBlockedReason;
    public string StopTooltip => CanStop
        ? "Stop this app"
        : ControlBlockedReason;

    public IReadOnlyList<string> Chips
    {
        get
        {
            var list = new List<string>();
            // Flags come first in a fixed order, then one chip per dependency. A new list is built
            // on each read.
            if (Model.AutoRestart) list.Add("Auto-restart");
            if (Model.StopBehavior == StopBehavior.ForceTerminate) list.Add("Force-kill");
            if (Model.NeedsAdmin) list.Add("Administrator");
            if (_rt.Adopted) list.Add("Adopted");
            foreach (var d in Model.Dependencies) list.Add(d.ServiceName);
            return list;
        }
    }

    public RelayCommand RestartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand ConfigureCommand { get; }

    /// <summary>
    /// Raising every property makes each brush be looked up again in the current resources.
    /// </summary>
    public void RaiseTheme() => RaiseAll();

    private void OnRuntimeChanged()
    {
        // Refresh every binding, then have the commands re-query their CanExecute.
        RaiseAll();
        // Without this, enabled states keep the old status until WPF next re-queries on its own.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Formats uptime, for example 1 day 3 hours as "1d 03h", 2 hours 5 minutes as "2h 05m", and 40
    /// seconds as "0m". A start time in the future clamps to "0m", and no start time gives a dash.
    /// </summary>
    private string Uptime()
    {
        if (!_rt.RunningSince.HasValue) return "—";
        var up = DateTime.UtcNow - _rt.RunningSince.Value;
        if (up.TotalDays   >= 1) return $"{(int)up.TotalDays}d {up.Hours:D2}h";
        if (up.TotalHours  >= 1) return $"{(int)up.TotalHours}h {up.Minutes:D2}m";
        return $"{Math.Max(0, (int)up.TotalMinutes)}m";
    }

    /// <summary>
    /// Starting, Stopping, Backoff, Waiting and any unlisted status all show as Warn.
    /// </summary>
    private static Tone ToneOf(AppStatus s) => s switch
    {
        AppStatus.Running => Tone.Good,
        AppStatus.Failed => Tone.Crit,
        AppStatus.Stopped => Tone.Neutral,
        _ => Tone.Warn
    };
}
