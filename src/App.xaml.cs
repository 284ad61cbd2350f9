/*
 * Boots the desktop process and owns the long-lived objects that make up the running app. Two
 * command-line modes, watchdog and fix-runner, do their job and exit before anything else is
 * created. Otherwise a named mutex limits the app to one instance. Startup then loads config,
 * requires EULA acceptance, wires the view model, window, tray and alert routing, and starts the
 * supervisor. It then reports the outcome of any previous update handoff, schedules update checks
 * and can start the web portal. The fields filled in OnStartup are torn down in OnExit, and
 * RequestShutdown sets the static ShuttingDown flag.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Alerts;
using AppDashboard.Services.Platform;
using AppDashboard.Services.Troubleshooting;
using AppDashboard.Services.WebPortal;
using AppDashboard.Tray;
using AppDashboard.ViewModels;

namespace AppDashboard;

public partial class App : Application
{
    /// <summary>
    /// How long the "installing update" notice and toast stay up before BeginUpdateHandoff closes
    /// the app, so the user has time to see them.
    /// </summary>
    private static readonly TimeSpan UpdateNoticeHold = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Beaten once when StartHeartbeat runs and then on every tick of _heartbeatTimer, at the
    /// cadence given by Heartbeat.Interval.
    /// </summary>
    private readonly Heartbeat _heartbeat = new Heartbeat();
    private TrayIcon? _tray;
    private Supervisor? _supervisor;
    private MainViewModel? _vm;
    /// <summary>
    /// Owned for the whole life of the main instance and released in OnExit; while it is held,
    /// later launches find the name taken and exit.
    /// </summary>
    private Mutex? _instanceMutex;
    private DispatcherTimer? _heartbeatTimer;
    private UpdateService? _updater;
    private DispatcherTimer? _updateTimer;
    private GlobalSettings? _settings;
    private WebServer? _webServer;
    private PortalAuth? _portalAuth;

    /// <summary>
    /// Static so it can be read anywhere; RequestShutdown sets it before calling Shutdown, which
    /// marks the exit as requested.
    /// </summary>
    public static bool ShuttingDown { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Watchdog mode returns before the mutex is created, so it never takes the single-instance
        // lock and can run beside the main instance.
        if (e.Args.Any(a => string.Equals(a, "--watchdog", StringComparison.OrdinalIgnoreCase)))
        {
            Watchdog.Run();
            Shutdown();
            return;
        }

        // The two arguments after the flag are the descriptor and the result-file path, and a
        // missing one becomes an empty string. For example, the args [flag, "d"] give descriptor
        // "d" and resultFile "". The runner's return value becomes the process exit code.
        int fixIndex = Array.FindIndex(e.Args, a => string.Equals(a, FixRunner.Arg, StringComparison.OrdinalIgnoreCase));
        if (fixIndex >= 0)
        {
            string descriptor = fixIndex + 1 < e.Args.Length ? e.Args[fixIndex + 1] : "";
            string resultFile = fixIndex + 2 < e.Args.Length ? e.Args[fixIndex + 2] : "";
            int exitCode = FixRunner.RunFromDescriptor(descriptor, resultFile);
            Shutdown(exitCode);
            return;
        }

        // Passing true makes the first process the owner. If createdNew is false, another instance
        // already holds the name, so this process drops its handle and exits.
        _instanceMutex = new Mutex(true, AppPaths.SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        // Started before config load and the modal EULA dialog, so beats keep coming while
        // ShowDialog runs its own message loop.
        StartHeartbeat();
        MachineFacts.KickRead();

        IConfigStore store = new JsonConfigStore(null);
        DashboardConfig config = store.Load();
        ThemeManager.Apply(config.Settings.Theme);

        // If the dialog returns false or null, the app exits before any window, tray or supervisor
        // exists. Acceptance is saved at once, so it persists even if later startup steps fail.
        if (!Eula.IsAccepted(config.Settings))
        {
            if (!new Views.EulaWindow().ShowDialog().GetValueOrDefault())
            {
                Shutdown();
                return;
            }
            Eula.RecordAcceptance(config.Settings);
            store.Save(config);
        }

        // Isolated builds leave Windows startup registration and the watchdog untouched. Otherwise
        // both are reapplied from settings on every launch, so a changed setting takes effect at
        // the next start.
        if (!AppPaths.IsIsolatedBuild)
        {
            StartupRegistration.Apply(config.Settings.StartWithWindows);
            if (config.Settings.WatchdogEnabled)
                Watchdog.Install();
            else
                Watchdog.Uninstall();
        }

        _vm = new MainViewModel(config, store);
        _supervisor = _vm.Supervisor;

        // Application.MainWindow is assigned before the tray is built, because TrayIcon takes this
        // window.
        var mainWindow = new Views.MainWindow { DataContext = _vm };
        MainWindow = mainWindow;
        _tray = new TrayIcon(_vm, mainWindow);

        var alertHub = new AlertHub(config.Settings, alert => _tray?.ShowAlert(alert));
        _supervisor.Alerted += alertHub.Handle;

        // The window is shown before the supervisor starts.
        mainWindow.Show();
        _supervisor.Start();
        _vm.ReportOrphanedElevatedTasks();

        // Classify receives UpdateLock.IsActive() before UpdateLock.Clear runs, so the lock state
        // from the previous run feeds the report. Stale update files are cleaned up only after
        // that.
        UpdateHandoff? handoff = UpdateHandoff.Read();
        UpdateReport report = UpdateHandoff.Classify(handoff, UpdateService.CurrentVersion, UpdateLock.IsActive(), DateTime.UtcNow);
        UpdateLock.Clear();
        UpdateService.CleanupStale();

        Logger.Info($"Clinic Concierge {UpdateService.CurrentVersion} started — attending {config.Apps.Count} app(s)", null);
        UpdateService.LogPriorUpdateFailures();
        ReportHandoff(report, handoff, config.Settings);

        if (!AppPaths.IsIsolatedBuild)
            StartUpdates(config.Settings);

        // The server is created even when the portal is disabled, so that ApplyPortalSettings can
        // later just Start it; _settings and _portalAuth are kept for that method.
        _settings = config.Settings;
        _portalAuth = new PortalAuth(config.Settings);
        _webServer = new WebServer(config.Settings, _vm, Dispatcher, _portalAuth);
        if (config.Settings.WebPortalEnabled)
            _webServer.Start();

        // Paths passed on the command line are added last, once the window and supervisor are
        // running.
        _vm.AddFromPaths(e.Args);
    }

    /// <summary>
    /// Re-applies portal settings: always stops the server and starts it again only if the portal
    /// is enabled. A password change first clears every session. It does nothing when startup ended
    /// before the server was created, as in the helper modes or a second instance.
    /// </summary>
    public void ApplyPortalSettings(bool passwordChanged = false)
    {
        if (_webServer == null || _settings == null)
            return;

        if (passwordChanged)
            _portalAuth?.ClearAllSessions();

        _webServer.Stop();
        if (_settings.WebPortalEnabled)
            _webServer.Start();
    }

    /// <summary>
    /// Installed and DidNotInstall each show an in-app notice, a toast and then clear the handoff.
    /// StillApplying only logs and keeps the handoff, so the next startup classifies it again. Any
    /// other report clears it. A null handoff produces nothing.
    /// </summary>
    private void ReportHandoff(UpdateReport report, UpdateHandoff? handoff, GlobalSettings settings)
    {
        if (handoff == null || _vm == null)
            return;

        switch (report)
        {
            case UpdateReport.Installed:
                Logger.Info("Updated from " + handoff.From + " to " + UpdateService.CurrentVersionText, "Update");
                _vm.ShowUpdateNotice(
                    "Updated to " + UpdateService.CurrentVersionText,
                    handoff.Notes ?? "Concierge closed and reopened to install this update. The apps it watches were not interrupted.",
                    false);
                Toast(settings, AlertLevel.Info,
                    "Updated to " + UpdateService.CurrentVersionText,
                    handoff.Notes ?? "Concierge closed and reopened to finish installing.");
                UpdateHandoff.Clear();
                return;

            case UpdateReport.DidNotInstall:
                Logger.Warn("Update to " + handoff.To + " did not install; still running " + UpdateService.CurrentVersionText, "Update");
                _vm.ShowUpdateNotice(
                    "Update to " + handoff.To + " did not install",
                    "Concierge is still on " + UpdateService.CurrentVersionText + " and will try again later. Nothing it watches was affected.",
                    true);
                Toast(settings, AlertLevel.Warning,
                    "Update to " + handoff.To + " did not install",
                    "Still running " + UpdateService.CurrentVersionText + ". Concierge will try again later.");
                UpdateHandoff.Clear();
                return;

            case UpdateReport.StillApplying:
                Logger.Info("Update to " + handoff.To + " is still applying", "Update");
                return;

            default:
                UpdateHandoff.Clear();
                return;
        }
    }

    /// <summary>
    /// Runs on the UI thread. The notice step is wrapped in a try block so a failure there cannot
    /// block the shutdown. A Send-priority timer waits UpdateNoticeHold before shutting down, and
    /// if the timer cannot be set up, the app shuts down immediately.
    /// </summary>
    private void BeginUpdateHandoff(UpdateHandoff handoff, GlobalSettings settings)
    {
        try
        {
            Logger.Info("Installing update " + handoff.To + "; closing and reopening", "Update");
            _vm?.ShowUpdateInstalling(handoff.To);
            Toast(settings, AlertLevel.Info, "Installing update",
                "Clinic Concierge is updating to " + handoff.To + " and will reopen in a few moments.");
        }
        catch { }

        try
        {
            var hold = new DispatcherTimer(DispatcherPriority.Send) { Interval = UpdateNoticeHold };
            hold.Tick += (_, _) =>
            {
                // Stopped first, so the shutdown fires only once.
                hold.Stop();
                RequestShutdown();
            };
            hold.Start();
        }
        catch
        {
            RequestShutdown();
        }
    }

    /// <summary>
    /// Toasts respect DesktopNotifications, but the in-app notices in ReportHandoff are shown
    /// regardless.
    /// </summary>
    private void Toast(GlobalSettings settings, AlertLevel level, string title, string message)
    {
        if (!settings.DesktopNotifications)
            return;

        _tray?.ShowAlert(new AlertInfo(level, title, message));
    }

    private void StartUpdates(GlobalSettings settings)
    {
        // Dispatcher.Invoke runs the handoff on the UI thread whatever thread the updater calls
        // back on; the handoff touches the view model and creates a DispatcherTimer.
        _updater = new UpdateService(settings, handoff =>
            Dispatcher.Invoke(() => BeginUpdateHandoff(handoff, settings)));

        // The first check runs fire-and-forget on the thread pool 20 seconds after startup. After
        // that, the timer repeats the check at an interval floored at one hour, so a setting of 0
        // gives 1 hour and 6 gives 6 hours.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            await _updater.CheckAsync(default);
        });

        _updateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromHours(Math.Max(1, settings.UpdateCheckIntervalHours))
        };
        _updateTimer.Tick += (_, _) => _ = _updater.CheckAsync(default);
        _updateTimer.Start();
    }

    private void StartHeartbeat()
    {
        _heartbeat.Beat();
        _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = Heartbeat.Interval };
        _heartbeatTimer.Tick += (_, _) => _heartbeat.Beat();
        _heartbeatTimer.Start();
    }

    public static void RequestShutdown()
    {
        ShuttingDown = true;
        Current.Shutdown();
    }

    /// <summary>
    /// The shutdown line is logged only if startup reached the supervisor, so helper modes and
    /// rejected second instances exit without it. Timers stop before services are disposed, and the
    /// mutex is released last.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_supervisor != null)
            Logger.Info("Clinic Concierge shutting down", null);

        _heartbeatTimer?.Stop();
        _updateTimer?.Stop();
        _webServer?.Dispose();
        _supervisor?.Dispose();
        _tray?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
