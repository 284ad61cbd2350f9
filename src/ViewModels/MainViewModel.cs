/*
 * Acts as the dashboard window's central view model. It builds a runtime for each configured app,
 * hands the runtimes to a Supervisor, and mirrors supervisor state, dependency services, printer
 * scan results, theme and banners into bindable properties. Edits from the app editor, the
 * settings dialog, dropped files and the web portal all take the same path: change the shared
 * DashboardConfig in place, Persist it, then RebuildServices and UpdateSummary so the bound
 * collections and the rollup stay in step. Two dispatcher timers refresh the profile feed every 12
 * hours and rescan printers every 2 minutes, and a flag makes any overlapping scan request return
 * at once. An app's administrator-rights setting is matched to a scheduled task through FixRunner,
 * with a confirmation dialog before a task is registered.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Printers;
using AppDashboard.Services.Profiles;
using AppDashboard.Services.Routines;
using AppDashboard.Services.Troubleshooting;
using AppDashboard.Views;

namespace AppDashboard.ViewModels;

/// <summary>
/// Besides binding the main window, this class serves the web portal through GetPortalState,
/// PortalAppAction and PortalSetMaintenance.
/// </summary>
public sealed class MainViewModel : ObservableObject, Services.WebPortal.IPortalBridge
{
    /// <summary>
    /// The single config instance that every editor, migration and toggle changes in place; Persist
    /// always writes the whole object.
    /// </summary>
    private readonly DashboardConfig _config;
    private readonly IConfigStore _store;
    private readonly ServiceMonitor _svc;
    /// <summary>
    /// Kept parallel to _config.Apps and to Apps. RegisterApp and RemoveAppAsync add to and remove
    /// from all three together, and this same list instance is handed to the Supervisor.
    /// </summary>
    private readonly List<AppRuntime> _runtimes;
    /// <summary>
    /// Computed once in the constructor and reused by every app editor and by the settings dialog.
    /// </summary>
    private readonly IReadOnlyList<string> _availableServices;
    private readonly ProfileCatalog _profiles;
    private readonly DispatcherTimer _profileTimer;
    private readonly DispatcherTimer _printerTimer;

    /// <summary>
    /// Guard that stops printer scans from overlapping. It is set before the first await and
    /// cleared in a finally block.
    /// </summary>
    private bool _scanningPrinters;
    /// <summary>
    /// Result of the latest scan's app check. The hub's printer troubleshooter reads it through a
    /// lambda, so the troubleshooter sees the value current at the time it asks.
    /// </summary>
    private bool _crxActive;
    /// <summary>
    /// Stops a second hub window from opening while the first is still being prepared or shown.
    /// </summary>
    private bool _hubOpening;

    public ObservableCollection<ManagedAppViewModel> Apps { get; } = new();
    public ObservableCollection<ServiceStatusViewModel> Services { get; } = new();
    public ObservableCollection<PrinterRowViewModel> Printers { get; } = new();
    public ObservableCollection<PrinterRowViewModel> LabelPrintPorts { get; } = new();

    /// <summary>
    /// Findings from the latest scan. When the scan reports a PrintSystem finding, this list holds
    /// only that finding.
    /// </summary>
    private IReadOnlyList<PrinterFinding> _installedFindings = Array.Empty<PrinterFinding>();
    private IReadOnlyList<PrinterFinding> _labelFindings = Array.Empty<PrinterFinding>();
    private bool _showAllPrinters;
    private bool _showAllLabelPorts;
    /// <summary>
    /// Number of label ports hidden because their problem already shows on a broken printer's row;
    /// HealthyLabel adds it back.
    /// </summary>
    private int _labelFoldedCount;

    /// <summary>
    /// Order matters here. The service monitor and service list come first, the shortcut migration
    /// runs before the runtimes are built from the apps, and the Supervisor exists before any
    /// ManagedAppViewModel receives it. UpdateSummary reads Supervisor.Maintenance, so it can only
    /// run once the Supervisor is set.
    /// </summary>
    public MainViewModel(DashboardConfig config, IConfigStore store)
    {
        _config = config;
        _store = store;
        _svc = new ServiceMonitor();
        _availableServices = BuildServiceList();
        _profiles = new ProfileCatalog(config.Settings.ProfileFeedUrl);

        if (MigrateShortcutTargets()) _store.Save(_config); // before the supervisor sees them

        // Each runtime shares the one Settings object rather than getting a copy of its values.
        _runtimes = config.Apps.Select(a => new AppRuntime(a, config.Settings)).ToList();
        Supervisor = new Supervisor(_runtimes, new ProcessController(), _svc, config.Settings);

        foreach (var r in _runtimes)
            Apps.Add(new ManagedAppViewModel(r, Supervisor, OnConfigure));

        // Builds the dependency service rows before StateChanged is subscribed, so the first state
        // change always finds them to refresh.
        RebuildServices();

        Supervisor.StateChanged += OnStateChanged;
        ThemeManager.Changed += OnThemeChanged;
        AddAppCommand = new RelayCommand(OnAddApp);
        OpenHubCommand = new RelayCommand(OnOpenHub);
        OpenSettingsCommand = new RelayCommand(OnOpenSettings);
        ToggleThemeCommand = new RelayCommand(OnToggleTheme);
        RequestMaintenanceCommand = new RelayCommand(RequestMaintenanceToggle);
        TurnOffMaintenanceCommand = new RelayCommand(() => MaintenanceOn = false);
        ToggleAllPrintersCommand = new RelayCommand(() => ShowAllPrinters = !ShowAllPrinters);
        ToggleAllLabelPortsCommand = new RelayCommand(() => ShowAllLabelPorts = !ShowAllLabelPorts);
        ToggleServicesCommand = new RelayCommand(() => ServicesCollapsed = !ServicesCollapsed);
        TogglePrintersCommand = new RelayCommand(() => PrintersCollapsed = !PrintersCollapsed);
        ToggleLabelPrintCommand = new RelayCommand(() => LabelPrintCollapsed = !LabelPrintCollapsed);
        // Sets the backing field directly and then raises every notice property, so the banner
        // hides without its title or body being cleared.
        DismissUpdateNoticeCommand = new RelayCommand(() => { _updateNoticeOpen = false; RaiseUpdateNotice(); });
        // The backing fields are set here rather than the properties, so loading the saved state
        // neither raises OnSectionToggled nor writes the config during construction.
        _servicesCollapsed = config.Settings.CollapsedSections.Contains("services");
        _printersCollapsed = config.Settings.CollapsedSections.Contains("printers");
        _labelPrintCollapsed = config.Settings.CollapsedSections.Contains("labelprint");
        // Computes the first rollup title, brush and state, and the section and empty-state
        // visibilities.
        UpdateSummary();

        // Refresh the profile feed in the background.
        _ = _profiles.RefreshAsync();

        // Re-read the feed twice a day so long-running clinics pick up new releases.
        _profileTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(12) };
        // Each refresh is fired and not awaited, so a slow feed never holds up the dispatcher.
        _profileTimer.Tick += (_, _) => { _ = _profiles.RefreshAsync(); };
        _profileTimer.Start();

        // Printer state is polled every two minutes; ScanPrintersAsync's guard turns a tick that
        // lands during a scan into a no-op.
        _printerTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(2) };
        _printerTimer.Tick += (_, _) => _ = ScanPrintersAsync();
        _printerTimer.Start();
        // Not awaited, so construction finishes before the first scan completes and the printer
        // sections stay hidden until it does.
        _ = ScanPrintersAsync();   // initial scan
    }

    public Services.Supervisor Supervisor { get; }

    public string MachineName => _config.MachineName;
    public string ConfigPath => _store.ConfigPath;

    public RelayCommand AddAppCommand { get; }
    public RelayCommand OpenHubCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public RelayCommand RequestMaintenanceCommand { get; }
    public RelayCommand TurnOffMaintenanceCommand { get; }
    public RelayCommand ToggleAllPrintersCommand { get; }
    public RelayCommand ToggleAllLabelPortsCommand { get; }
    public RelayCommand ToggleServicesCommand { get; }
    public RelayCommand TogglePrintersCommand { get; }
    public RelayCommand ToggleLabelPrintCommand { get; }
    public RelayCommand DismissUpdateNoticeCommand { get; }

    private bool _servicesCollapsed;
    private bool _printersCollapsed;
    private bool _labelPrintCollapsed;

    public bool ServicesCollapsed
    {
        get => _servicesCollapsed;
        // Only a real change, as reported by SetProperty, raises the dependent properties and
        // saves the config.
        set { if (SetProperty(ref _servicesCollapsed, value)) OnSectionToggled("services", value, nameof(ServicesBodyVisibility), nameof(ServicesChevronAngle)); }
    }

    public bool PrintersCollapsed
    {
        get => _printersCollapsed;
        // Printers also raise PrintersSummaryVisibility, because the summary line is hidden while
        // the section is collapsed.
        set { if (SetProperty(ref _printersCollapsed, value)) OnSectionToggled("printers", value, nameof(PrintersBodyVisibility), nameof(PrintersChevronAngle), nameof(PrintersSummaryVisibility)); }
    }

    public bool LabelPrintCollapsed
    {
        get => _labelPrintCollapsed;
        set { if (SetProperty(ref _labelPrintCollapsed, value)) OnSectionToggled("labelprint", value, nameof(LabelPrintBodyVisibility), nameof(LabelPrintChevronAngle), nameof(LabelPrintSummaryVisibility)); }
    }

    public Visibility ServicesBodyVisibility => ServicesCollapsed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PrintersBodyVisibility => PrintersCollapsed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LabelPrintBodyVisibility => LabelPrintCollapsed ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The chevron is 0 when collapsed and 90 when expanded; the other two sections use the same
    /// pair.
    /// </summary>
    public double ServicesChevronAngle => ServicesCollapsed ? 0 : 90;
    public double PrintersChevronAngle => PrintersCollapsed ? 0 : 90;
    public double LabelPrintChevronAngle => LabelPrintCollapsed ? 0 : 90;

    /// <summary>
    /// Raises each dependent property, keeps CollapsedSections holding the key exactly when the
    /// section is collapsed (without adding it twice), and then saves the config. For example,
    /// collapsing printers adds "printers" and expanding it again removes it.
    /// </summary>
    private void OnSectionToggled(string key, bool collapsed, params string[] alsoChanged)
    {
        foreach (var p in alsoChanged) OnPropertyChanged(p);
        var set = _config.Settings.CollapsedSections;
        if (collapsed) { if (!set.Contains(key)) set.Add(key); }
        else set.Remove(key);
        Persist();
    }

    private bool _maintenanceOn;
    private bool _updateNoticeOpen;
    private bool _updateNoticeWarning;

    public bool MaintenanceOn
    {
        get => _maintenanceOn;
        set
        {
            // The same value returns early, so the Supervisor is never told to enter or leave
            // maintenance twice in a row.
            if (!SetProperty(ref _maintenanceOn, value)) return;
            if (value) Supervisor.EnterMaintenance(); else Supervisor.ExitMaintenance();
            // The overlay reads Supervisor.Maintenance, so it is raised only after the Supervisor
            // call has changed that state.
            OnPropertyChanged(nameof(MaintenanceOverlayVisibility));
        }
    }

    /// <summary>
    /// Reads the Supervisor rather than _maintenanceOn, and OnStateChanged raises it again, so the
    /// overlay follows the supervisor's own flag.
    /// </summary>
    public Visibility MaintenanceOverlayVisibility =>
        Supervisor.Maintenance ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Clicking the toggle, confirm before switching monitoring off - but never confirm
    /// switching it back on.</summary>
    public void RequestMaintenanceToggle()
    {
        if (MaintenanceOn) { MaintenanceOn = false; return; }
        // A cancelled or closed dialog returns false, and maintenance stays off.
        if (ConfirmMaintenance()) MaintenanceOn = true;
    }

    /// <summary>Returns whether the person confirmed.</summary>
    private static bool ConfirmMaintenance()
    {
        // ShowDialog returns a nullable bool, and only an explicit true counts as confirmation.
        var dialog = new Views.MaintenanceConfirmWindow();

        // Only borrow the main window as owner when it is actually on screen.
        var main = Application.Current?.MainWindow;
        if (main != null && main.IsVisible) dialog.Owner = main;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        return dialog.ShowDialog() == true;
    }

    // --- "Updating to vX…" banner ----------------------------------------------------

    private string _updateInstallingVersion = "";

    /// <summary>
    /// ShowUpdateInstalling always stores a non-empty string, so once the banner appears it stays
    /// visible.
    /// </summary>
    public Visibility UpdateInstallingVisibility =>
        string.IsNullOrEmpty(_updateInstallingVersion) ? Visibility.Collapsed : Visibility.Visible;

    public string UpdateInstallingTitle => "Updating to " + _updateInstallingVersion;

    /// <summary>Show (or re-point) the banner. Never hides it - the UI is about to go away.</summary>
    public void ShowUpdateInstalling(string version)
    {
        // A blank version falls back to a phrase, so the title reads "Updating to the latest
        // version".
        _updateInstallingVersion = string.IsNullOrWhiteSpace(version) ? "the latest version" : version;
        OnPropertyChanged(nameof(UpdateInstallingVisibility));
        OnPropertyChanged(nameof(UpdateInstallingTitle));
    }

    // --- Informational notice banner ---------------------------------------------------

    public Visibility UpdateNoticeVisibility => _updateNoticeOpen ? Visibility.Visible : Visibility.Collapsed;
    public string UpdateNoticeTitle { get; private set; } = "";
    public string UpdateNoticeBody { get; private set; } = "";
    /// <summary>
    /// The two brushes follow the warning flag: warning colors when it is set and good colors
    /// otherwise.
    /// </summary>
    public Brush UpdateNoticeBrush => _updateNoticeWarning ? Palette.Warn : Palette.Good;
    public Brush UpdateNoticeBgBrush => _updateNoticeWarning ? Palette.WarnBg : Palette.GoodBg;

    /// <summary>
    /// Sets every field first and raises the notifications once at the end, so a bound banner never
    /// shows a new title with an old body.
    /// </summary>
    public void ShowUpdateNotice(string title, string body, bool warning)
    {
        UpdateNoticeTitle = title;
        UpdateNoticeBody = body;
        _updateNoticeWarning = warning;
        _updateNoticeOpen = true;
        RaiseUpdateNotice();
    }

    /// <summary>
    /// Raises all five notice properties. OnThemeChanged calls it too, so the brushes are read from
    /// Palette again after a theme change.
    /// </summary>
    private void RaiseUpdateNotice()
    {
        OnPropertyChanged(nameof(UpdateNoticeVisibility));
        OnPropertyChanged(nameof(UpdateNoticeTitle));
        OnPropertyChanged(nameof(UpdateNoticeBody));
        OnPropertyChanged(nameof(UpdateNoticeBrush));
        OnPropertyChanged(nameof(UpdateNoticeBgBrush));
    }

    public Visibility DependencySectionVisibility => Services.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Based on the number of findings rather than rows. The section stays visible when every
    /// printer is healthy and the problems-only filter leaves no rows, and the summary line then
    /// reports them as ready.
    /// </summary>
    public Visibility PrintersSectionVisibility =>
        _installedFindings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LabelPrintSectionVisibility =>
        _labelFindings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EmptyStateVisibility => Apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// True only when ThemeManager.Current is exactly the string "Dark"; every other theme name
    /// counts as light.
    /// </summary>
    public bool IsDark => ThemeManager.Current == "Dark";
    public Visibility SunVisibility => IsDark ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MoonVisibility => IsDark ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Raised after every UpdateSummary, because adding or removing apps and services changes both
    /// visibilities.
    /// </summary>
    private void RaiseLayout()
    {
        OnPropertyChanged(nameof(DependencySectionVisibility));
        OnPropertyChanged(nameof(EmptyStateVisibility));
    }

    private string _rollupTitle = "";
    private string _rollupSub = "";
    /// <summary>
    /// Stays neutral until the constructor's first UpdateSummary assigns a state brush.
    /// </summary>
    private Brush _rollupBrush = Palette.Neutral;
    private RollupState _rollupState;

    public string RollupTitle { get => _rollupTitle; private set => SetProperty(ref _rollupTitle, value); }
    public string RollupSub { get => _rollupSub; private set => SetProperty(ref _rollupSub, value); }
    public Brush RollupBrush { get => _rollupBrush; private set => SetProperty(ref _rollupBrush, value); }

    /// <summary>Where the machine stands - what the remote signals care about.</summary>
    public RollupState RollupState { get => _rollupState; private set => SetProperty(ref _rollupState, value); }

    /// <summary>
    /// Saves the whole config through the store. The callers run it after each in-place change.
    /// </summary>
    public void Persist() => _store.Save(_config);

    /// <summary>
    /// Handles the Supervisor's state changes: each service row re-reads its status, the rollup is
    /// recomputed, and the overlay follows the supervisor's maintenance flag.
    /// </summary>
    private void OnStateChanged()
    {
        foreach (var s in Services) s.Refresh();
        UpdateSummary();
        OnPropertyChanged(nameof(MaintenanceOverlayVisibility));
    }

    private async Task ScanPrintersAsync()
    {
        // The flag is checked and set before the first await, so a second call made during a scan
        // returns at once instead of waiting for it.
        if (_scanningPrinters) return;
        _scanningPrinters = true;
        try
        {
            // Snapshot the app list; the check below runs on a background thread.
            var apps = _config.Apps.ToList();
            // Runs on the thread pool over a copied list. It is true when any app has the fixed
            // process key or matches a profile whose troubleshooter id is the fixed one, and both
            // comparisons ignore case.
            var crx = await Task.Run(() => apps.Any(a =>
                string.Equals(a.ProcessKey, "rxlabelprt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_profiles.Match(a.LaunchTarget)?.Troubleshooter, "crx-labelprint",
                    StringComparison.OrdinalIgnoreCase)));
            // Stored before the scan itself, so the hub's troubleshooter gets the new value even
            // if the scan then fails.
            _crxActive = crx;
            // The result of the app check and a fixed folder path are passed to the scanner.
            var scan = await PrinterMonitor.ScanAsync(crx, "C:\\CRx");
            UpdatePrinterCollections(scan);
        }
        catch (Exception ex)
        {
            // A failed scan only logs; the previous findings and rows stay on screen until a later
            // scan succeeds.
            Logger.Warn($"Printer scan failed: {ex.Message}", "Printers");
        }
        finally { _scanningPrinters = false; }
    }

    private void UpdatePrinterCollections(PrinterScan scan)
    {
        // A PrintSystem finding replaces the installed list with itself alone and empties the
        // label list, which hides the label-print section.
        _installedFindings = scan.PrintSystem is null ? scan.Installed : new[] { scan.PrintSystem };
        _labelFindings = scan.PrintSystem is null ? scan.LabelPrint : Array.Empty<PrinterFinding>();
        RebuildPrinterRows();
    }

    /// <summary>
    /// Rebuilds both row collections from the stored findings. The Printers and label-port filters
    /// and both summaries are refreshed together, because folding links the two lists.
    /// </summary>
    private void RebuildPrinterRows()
    {
        // Keys of installed printers that need attention. Matching ignores case, so "P1" and "p1"
        // name the same printer.
        var brokenPrinters = _installedFindings.Where(f => f.NeedsAttention)
            .Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Maps each broken printer's key to the display names of the label ports bound to it, in
        // natural order. For example, ports "Port 10" and "Port 2" on broken printer P1 give P1 →
        // ["Port 2", "Port 10"].
        var dependants = _labelFindings
            .Where(f => f.MatchedPrinter != null && brokenPrinters.Contains(f.MatchedPrinter))
            .GroupBy(f => f.MatchedPrinter!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g
                .Select(f => f.DisplayName).OrderBy(s => s, NaturalComparer.Instance).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // A port is hidden only when its problem is a device problem and its matched printer is
        // broken; it then shows on that printer's row instead. A port with any other problem, or
        // with no matched printer, stays listed.
        var visibleLabel = _labelFindings.Where(f =>
                !f.IsDeviceProblem || f.MatchedPrinter == null || !brokenPrinters.Contains(f.MatchedPrinter))
            .ToList();
        // With 5 label findings, 2 of them hidden by the filter above, the folded count is 5 − 3 =
        // 2.
        _labelFoldedCount = _labelFindings.Count - visibleLabel.Count;

        // Only installed printers carry the dependants map; label ports get none, because folded
        // ports are already filtered out.
        Build(Printers, _installedFindings, ShowAllPrinters, OnTroubleshootPrinter, dependants);
        Build(LabelPrintPorts, visibleLabel, ShowAllLabelPorts, OnTroubleshootPrinter, null);

        OnPropertyChanged(nameof(PrintersSectionVisibility));
        OnPropertyChanged(nameof(LabelPrintSectionVisibility));
        OnPropertyChanged(nameof(PrintersSummary));
        OnPropertyChanged(nameof(LabelPrintSummary));
        OnPropertyChanged(nameof(PrintersSummaryVisibility));
        OnPropertyChanged(nameof(LabelPrintSummaryVisibility));
        OnPropertyChanged(nameof(ShowAllPrintersText));
        OnPropertyChanged(nameof(ShowAllLabelPortsText));
    }

    /// <summary>
    /// Clears the target and refills it with every finding, or only those needing attention when
    /// showAll is false. Each row gets the affected port names for its key, and rows are sorted by
    /// severity, highest first, then by name in natural order, so "Printer 2" comes before "Printer
    /// 10".
    /// </summary>
    internal static void Build(
        ObservableCollection<PrinterRowViewModel> target,
        IReadOnlyList<PrinterFinding> findings,
        bool showAll,
        Action<PrinterFinding> onTroubleshoot,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? dependants)
    {
        target.Clear();
        var rows = findings
            .Where(f => showAll || f.NeedsAttention)
            .Select(f =>
            {
                IReadOnlyList<string>? affected = null;
                // Without a map entry, or without a map at all, affected stays null and the row
                // shows no dependent ports.
                dependants?.TryGetValue(f.Key, out affected);
                return new PrinterRowViewModel(f, onTroubleshoot, affected);
            })
            .OrderByDescending(r => r.Severity)
            .ThenBy(r => r.Name, NaturalComparer.Instance);
        foreach (var r in rows) target.Add(r);
    }

    /// <summary>
    /// Installed printers that need no attention; PrintersSummary and its visibility both read this
    /// count.
    /// </summary>
    private int HealthyInstalled => _installedFindings.Count(f => !f.NeedsAttention);
    /// <summary>
    /// Folded ports count as ready here because their problem is shown on the printer row. Example:
    /// 5 ports, 3 needing attention of which 2 are folded, gives 2 + 2 = 4 ready.
    /// </summary>
    private int HealthyLabel => _labelFindings.Count(f => !f.NeedsAttention) + _labelFoldedCount;

    public bool ShowAllPrinters
    {
        get => _showAllPrinters;
        // Toggling either filter rebuilds both collections, since RebuildPrinterRows always
        // handles them together.
        set { if (SetProperty(ref _showAllPrinters, value)) RebuildPrinterRows(); }
    }

    public bool ShowAllLabelPorts
    {
        get => _showAllLabelPorts;
        set { if (SetProperty(ref _showAllLabelPorts, value)) RebuildPrinterRows(); }
    }

    public string ShowAllPrintersText => ShowAllPrinters ? "Show only problems" : "Show all";
    public string ShowAllLabelPortsText => ShowAllLabelPorts ? "Show only problems" : "Show all";

    /// <summary>
    /// The total is every installed finding, not just the visible rows, so the "All" wording
    /// appears only when nothing needs attention.
    /// </summary>
    public string PrintersSummary =>
        Summary(HealthyInstalled, _installedFindings.Count, "printer", "printers");

    public string LabelPrintSummary =>
        Summary(HealthyLabel, _labelFindings.Count, "port", "ports");

    /// <summary>
    /// Shown only when the section is expanded, the problems-only filter is on, and at least one
    /// healthy printer is hidden by it.
    /// </summary>
    public Visibility PrintersSummaryVisibility =>
        !PrintersCollapsed && !ShowAllPrinters && HealthyInstalled > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LabelPrintSummaryVisibility =>
        !LabelPrintCollapsed && !ShowAllLabelPorts && HealthyLabel > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// When healthy equals total it reads "All 3 printers ready"; otherwise it reads "2 other
    /// printers ready", because the problem rows are listed above it. A count of 1 takes the
    /// singular word.
    /// </summary>
    private static string Summary(int healthy, int total, string one, string many) =>
        healthy == total ? $"All {healthy} {(healthy == 1 ? one : many)} ready" : $"{healthy} other {(healthy == 1 ? one : many)} ready";

    /// <summary>
    /// Collects the printer inventory and the installed driver names on the thread pool, and then
    /// plans a fix for this finding. Any failure in that step is logged and no dialog opens. An
    /// applied fix triggers a rescan, which returns at once if a scan is already running.
    /// </summary>
    private async void OnTroubleshootPrinter(PrinterFinding finding)
    {
        FixPlan plan;
        try
        {
            var (installed, driverNames) = await Task.Run(() =>
                (PrinterInventory.Snapshot(), PrinterInventory.InstalledDriverNames()));
            plan = PrinterFixPlanner.Plan(finding, installed, driverNames);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Could not prepare a printer fix: {ex.Message}", "PrinterFix");
            return;
        }

        if (ShowFix(plan)) await ScanPrintersAsync();
    }

    /// <summary>Returns whether a fix was applied.</summary>
    private static bool ShowFix(FixPlan plan)
    {
        var vm = new FixViewModel(plan);
        // A modal dialog; FixApplied is read once it closes, and the caller decides from it
        // whether to rescan.
        new FixWindow { DataContext = vm, Owner = Application.Current?.MainWindow }.ShowDialog();
        return vm.FixApplied;
    }

    private async void OnOpenHub()
    {
        // Ignores clicks while a hub is opening or open; the finally block re-arms the command
        // even if opening throws.
        if (_hubOpening) return;
        _hubOpening = true;
        try { await OpenHubAsync(); }
        finally { _hubOpening = false; }
    }

    private async Task OpenHubAsync()
    {
        // Machine facts are gathered off the UI thread before the hub window is built.
        var machine = await Task.Run(() => AppDashboard.Services.Platform.MachineFacts.Current);
        // The printer troubleshooter takes a lambda rather than the current value, so it reads
        // _crxActive whenever it needs it.
        var troubleshooters = new ITroubleshooter[]
        {
            new PrinterTroubleshooter(() => _crxActive, "C:\\CRx"),
            new PointAndPrintTroubleshooter(),
        };
        // The hub receives ShowFix, so fixes started from the hub use the same modal fix dialog as
        // the printer rows.
        var hub = new TroubleshooterHubViewModel(troubleshooters, machine, ShowFix);
        var win = new TroubleshooterHubWindow { DataContext = hub, Owner = Application.Current?.MainWindow };
        win.ShowDialog();

        // Rescans after the hub closes, whatever happened inside it, so any fix applied there
        // shows up in the printer sections.
        await ScanPrintersAsync();
    }

    private void OnToggleTheme()
    {
        ThemeManager.Toggle();
        // Saves the theme name ThemeManager reports after toggling, so the next start uses the
        // same theme.
        _config.Settings.Theme = ThemeManager.Current;
        Persist();
    }

    /// <summary>
    /// Runs on ThemeManager.Changed. Each app, service and printer row re-raises its
    /// theme-dependent properties, and then the rollup brush, notice brushes and sun or moon icons
    /// are refreshed.
    /// </summary>
    private void OnThemeChanged()
    {
        foreach (var a in Apps) a.RaiseTheme();
        foreach (var s in Services) s.RaiseTheme();
        foreach (var p in Printers) p.RaiseTheme();
        foreach (var p in LabelPrintPorts) p.RaiseTheme();
        UpdateSummary();
        RaiseUpdateNotice();
        OnPropertyChanged(nameof(IsDark));
        OnPropertyChanged(nameof(SunVisibility));
        OnPropertyChanged(nameof(MoonVisibility));
    }

    private void UpdateSummary()
    {
        // Passes a snapshot of every runtime's status, together with the Supervisor's maintenance
        // flag, to HealthSummary.
        var h = HealthSummary.Of(_runtimes.Select(r => r.Status).ToList(), Supervisor.Maintenance);
        RollupState = h.State;
        // Attention and Paused share the warning brush, and any state not listed gets the neutral
        // one.
        RollupBrush = h.State switch
        {
            RollupState.Healthy => Palette.Good,
            RollupState.Failed => Palette.Crit,
            RollupState.Attention or RollupState.Paused => Palette.Warn,
            _ => Palette.Neutral
        };
        RollupTitle = h.Title;
        RollupSub = h.Sub;
        RaiseLayout();
    }

    /// <summary>
    /// The elevation state is captured before the editor opens, because the editor changes vm.Model
    /// in place and SyncElevatedLaunchAsync compares the model against that earlier state.
    /// </summary>
    private async void OnConfigure(ManagedAppViewModel vm)
    {
        var before = ElevatedLaunchState.Of(vm.Model);
        var editor = new AppEditorViewModel(
            vm.Model, _availableServices, _config.Settings.DefaultPostRunningDelaySeconds, isNew: false,
            _profiles, _svc);

        // A cancelled editor returns here, and nothing is saved.
        if (!ShowEditor(editor)) return;

        if (editor.DeleteRequested)
        {
            await RemoveAppAsync(vm);
            return;
        }

        // Runs before Persist, so a NeedsAdmin flag turned off by a refused prompt or a failed
        // registration is saved as well.
        await SyncElevatedLaunchAsync(vm.Model, before);

        // Clears the cached icon so the app's icon is loaded again.
        vm.ResetIcon();   // editor may have changed the resolution path
        vm.Runtime.Raise();
        Persist();
        RebuildServices();
        UpdateSummary();
    }

    /// <summary>
    /// Starts from a blank model in the "core" category; the model joins the config only after the
    /// editor is confirmed.
    /// </summary>
    private async void OnAddApp()
    {
        var model = new ManagedApp { Category = "core" };
        var editor = new AppEditorViewModel(
            model, _availableServices, _config.Settings.DefaultPostRunningDelaySeconds, isNew: true,
            _profiles, _svc);

        // A cancelled editor, or a delete request on an app that was never added, discards the
        // model and leaves the config untouched.
        if (!ShowEditor(editor) || editor.DeleteRequested) return;

        // With None as the earlier state, NeedsAdmin on a new app always leads to a registration
        // attempt with its prompt.
        await SyncElevatedLaunchAsync(model, ElevatedLaunchState.None);
        RegisterApp(model);
        Persist();
        RebuildServices();
        UpdateSummary();
    }

    /// <summary>Entry point for dropped shortcuts/executables and the "Open with" argv paths.
    /// Anything that is not an .exe or .lnk is filtered out silently; each accepted path gets
    /// its own editor, pre-filled for review.</summary>
    public async void AddFromPaths(IReadOnlyList<string> paths)
    {
        // Blank entries and anything that is not an .exe or .lnk are dropped before any editor
        // opens.
        var accepted = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Where(IsRegisterable)
            .ToList();
        if (accepted.Count == 0) return;

        var added = false;
        // Editors open one after another as modal dialogs, so each path is reviewed only after the
        // previous one is settled.
        for (var i = 0; i < accepted.Count; i++)
        {
            var model = BuildFromPath(accepted[i]);
            var editor = new AppEditorViewModel(
                model, _availableServices, _config.Settings.DefaultPostRunningDelaySeconds,
                isNew: true, _profiles, _svc)
            {
                QueueLabel = accepted.Count > 1 ? $"{i + 1} of {accepted.Count}" : null
            };

            // Cancelling or deleting skips only this path; the remaining paths still get their
            // editors.
            if (!ShowEditor(editor) || editor.DeleteRequested) continue;

            await SyncElevatedLaunchAsync(model, ElevatedLaunchState.None);
            RegisterApp(model);
            added = true;
        }

        // Saves and rebuilds once for the whole batch, and only when at least one app was added.
        if (added)
        {
            Persist();
            RebuildServices();
            UpdateSummary();
        }
    }

    /// <summary>
    /// Decides from the extension alone, ignoring case, and does not check that the file exists.
    /// "App.EXE" passes, while "notes.txt" and a path with no extension fail.
    /// </summary>
    private static bool IsRegisterable(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name comes from the dropped file itself, so a shortcut keeps the shortcut's name rather
    /// than the binary's.
    /// </summary>
    private static ManagedApp BuildFromPath(string path)
    {
        // A shortcut is resolved to the binary it launches; its arguments and working
        // directory come along.
        var (launch, args, workingDir) = ShortcutResolver.ResolveLaunch(path);

        var model = new ManagedApp
        {
            Category = "core",
            Name = Path.GetFileNameWithoutExtension(path),
            LaunchTarget = launch
        };
        // Arguments and working directory are set only when the shortcut carries them; otherwise
        // the model keeps its defaults.
        if (!string.IsNullOrWhiteSpace(args)) model.Arguments = args;
        if (!string.IsNullOrWhiteSpace(workingDir)) model.WorkingDirectory = workingDir;
        return model;
    }

    /// <summary>Applies the shortcut → resolved-binary migration to apps registered
    /// before resolution existed: retargets their LaunchTarget at the real binary and
    /// fills in any arguments/working directory the shortcut carried. Returns whether
    /// anything changed (caller persists once, before the supervisor reads the config).</summary>
    private bool MigrateShortcutTargets()
    {
        var changed = false;
        foreach (var a in _config.Apps)
        {
            // Only apps whose target is a .lnk are considered.
            if (!Path.GetExtension(a.LaunchTarget).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                continue;

            var (target, sArgs, sDir) = ShortcutResolver.ResolveLaunch(a.LaunchTarget);
            // Skips unless the shortcut resolves to an existing .exe that differs from the current
            // target, so a second run of the migration changes nothing.
            if (!Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(target)
                || string.Equals(target, a.LaunchTarget, StringComparison.OrdinalIgnoreCase))
                continue;

            Logger.Info($"Registered by shortcut → now pointing at the binary: {Path.GetFileName(target)}", a.Name);
            a.LaunchTarget = target;
            // Values already set on the app win; the shortcut's arguments and working directory
            // only fill blanks.
            if (string.IsNullOrWhiteSpace(a.Arguments) && !string.IsNullOrWhiteSpace(sArgs))
                a.Arguments = sArgs;
            if (string.IsNullOrWhiteSpace(a.WorkingDirectory) && !string.IsNullOrWhiteSpace(sDir))
                a.WorkingDirectory = sDir;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Adds to the config, the runtime list and the bound collection in one step; the callers
    /// persist and rebuild afterwards.
    /// </summary>
    private void RegisterApp(ManagedApp model)
    {
        _config.Apps.Add(model);
        var runtime = new AppRuntime(model, _config.Settings);
        _runtimes.Add(runtime);
        Apps.Add(new ManagedAppViewModel(runtime, Supervisor, OnConfigure));
    }

    // --- Web portal read/action surface ---------------------------------------------

    public Services.WebPortal.PortalStateDto GetPortalState()
    {
        var apps = Apps.Select(a => new Services.WebPortal.PortalAppDto(
            a.Model.Id, a.Name, a.Exe, a.Status.ToString(), a.StatusLabel,
            StatusColor(a.Status), a.Note, a.MetaText, a.Chips,
            a.CanStart, a.CanStop, a.CanRestart)).ToList();

        return new Services.WebPortal.PortalStateDto(
            MachineName, UpdateService.CurrentVersionText, Supervisor.Maintenance,
            RollupTitle, RollupSub, BrushToHex(RollupBrush), apps);
    }

    /// <summary>
    /// Returns false for an unknown id, an unknown action, or an action the app cannot take right
    /// now. For example, "stop" on an app whose CanStop is false is refused. Ids are matched
    /// exactly, including case.
    /// </summary>
    public bool PortalAppAction(string id, string action)
    {
        var vm = Apps.FirstOrDefault(a => a.Model.Id == id);
        if (vm == null) return false;
        switch (action)
        {
            case "restart": if (vm.CanRestart) { Supervisor.RequestRestart(vm.Runtime); return true; } break;
            case "stop": if (vm.CanStop) { Supervisor.RequestStop(vm.Runtime); return true; } break;
            case "start": if (vm.CanStart) { Supervisor.RequestStart(vm.Runtime); return true; } break;
        }
        return false;
    }

    public void PortalSetMaintenance(bool on) => MaintenanceOn = on;

    /// <summary>
    /// Running, Failed and Stopped each get a fixed color, and every other status shares the
    /// fourth.
    /// </summary>
    private static string StatusColor(AppStatus s) => s switch
    {
        AppStatus.Running => "#34d399",
        AppStatus.Failed => "#f87171",
        AppStatus.Stopped => "#94a3b8",
        _ => "#fbbf24"
    };

    /// <summary>
    /// Any brush that is not a solid color falls back to the Stopped color. Alpha is dropped, so an
    /// ARGB color of 128, 255, 0, 0 becomes "#FF0000".
    /// </summary>
    private static string BrushToHex(Brush b)
    {
        if (b is not SolidColorBrush sc) return "#94a3b8";
        var c = sc.Color;
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private async Task RemoveAppAsync(ManagedAppViewModel vm)
    {
        // Retire the elevation task first, while the app's Id and name are still in hand for the
        // task name and the messages, so it is not left behind.
        if (vm.Model.NeedsAdmin)
            await RemoveElevatedTaskAsync(vm.Model, "it was removed from the dashboard");

        // Stops the app detached from the dashboard, then removes it from the runtime list, the
        // config and the bound collection before saving.
        Supervisor.StopDetached(vm.Runtime);
        _runtimes.Remove(vm.Runtime);
        _config.Apps.Remove(vm.Model);
        Apps.Remove(vm);
        Persist();
        RebuildServices();
        UpdateSummary();
    }

    /// <summary>Keeps an app's elevation task in step with its settings. Registering an
    /// administrator task requires consent, so it is confirmed first; if consent is refused
    /// or the task cannot be created, the app falls back to a normal launch rather than
    /// failing its way forevermore.</summary>
    private async Task SyncElevatedLaunchAsync(ManagedApp app, ElevatedLaunchState before)
    {
        // An app that no longer needs rights only has a task to remove if it needed rights before
        // the editor opened.
        if (!app.NeedsAdmin)
        {
            if (before.NeedsAdmin)
                await RemoveElevatedTaskAsync(app, "it no longer needs administrator rights");
            return;
        }

        // Leave an existing task alone when nothing about it changed and the task is still
        // healthy - the dashboard should not prompt for administrator rights every time someone
        // opens the app editor and presses Save. Anything that changes the command, or any sign the
        // task has gone missing or no longer starts, registers it again.
        var changed = !string.Equals(
            before.Target.Trim(), (app.LaunchTarget ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            || before.Arguments != (app.Arguments ?? "") || before.WorkingDirectory != (app.WorkingDirectory ?? "");

        // Skips registration, and its consent prompt, only when admin rights were already on, the
        // command is the same and the task check says it can still launch.
        var healthy = before.NeedsAdmin && !changed
            && await Task.Run(() => AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.Check(app)).ConfigureAwait(true) is { CanLaunch: true };
        // The target comparison ignores case and surrounding spaces, but arguments and working
        // directory must match exactly, so changing "-a" to "-A" makes the task register again.
        if (healthy) return;

        // Reached for a newly elevated app, a changed command, or a task whose check failed.
        await RegisterElevatedTaskAsync(app);
    }

    /// <summary>
    /// Every way out except a successful registration sets NeedsAdmin back to false, so the app
    /// then starts with normal rights. The callers persist afterwards, which saves that choice.
    /// </summary>
    private async Task RegisterElevatedTaskAsync(ManagedApp app)
    {
        var taskName = AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.TaskNameFor(app);
        // No usable task name means no task can exist, so elevation is turned off rather than
        // attempted.
        if (taskName is null)
        {
            Logger.Warn("Cannot register an elevated task: the app's identifier is not usable in a task name.", app.Name);
            app.NeedsAdmin = false;
            return;
        }

        var unc = AppDashboard.Services.Platform.MappedDrives.ToUnc(app.LaunchTarget);       // drive letters don't exist for the admin token
        // The account is taken here so the confirmation dialog and the task name the same user.
        var account = CurrentUserAccount();
        var vm = new ElevatedLaunchConfirmViewModel(app, unc, account, taskName);
        var approved = new Views.ElevatedLaunchWindow
        {
            DataContext = vm,
            Owner = Application.Current?.MainWindow
        }.ShowDialog();

        if (approved != true)
        {
            app.NeedsAdmin = false;   // decided at confirmation, not lazily at first launch
            Logger.Info("Elevated launch was not approved; the app will start with normal rights.", app.Name);
            return;
        }

        // The task is registered with the UNC path as its executable, while ConfiguredTarget keeps
        // the path as the app has it.
        var result = await FixRunner.ApplyAsync(new FixDescriptor
        {
            Kind = FixKind.ElevatedLaunchRegisterTask,
            ElevatedLaunch = new ElevatedLaunchFixArgs
            {
                AppId = app.Id,
                DisplayName = app.Name,
                TaskName = taskName,
                ExecutablePath = unc,
                ConfiguredTarget = app.LaunchTarget,
                Arguments = app.Arguments,
                WorkingDirectory = app.WorkingDirectory,
                UserAccount = account
            }
        });

        // Success keeps NeedsAdmin on, and the runner's message is shown to the person.
        if (result.Success)
        {
            MessageBox.Show(
                $"{app.Name} will now start with administrator rights.\n\n{result.Message}",
                "Clinic Concierge", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            app.NeedsAdmin = false;
            MessageBox.Show(
                $"{app.Name} could not be set up to start with administrator rights, so it will " +
                $"start the usual way.\n\n{result.Message}",
                "Clinic Concierge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Returns silently on success. When the person declines the deletion prompt the
    /// task stays in place, so say so - otherwise it would be left behind unnoticed.</summary>
    private async Task RemoveElevatedTaskAsync(ManagedApp app, string why)
    {
        var taskName = AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.TaskNameFor(app);
        // No usable task name means no task could have been registered, so there is nothing to
        // remove.
        if (taskName is null) return;

        // A task that is already gone needs no removal - and no administrator prompt.
        var existing = await Task.Run(() => AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.Check(app)).ConfigureAwait(true);
        // Only a task reported as Missing skips removal; any other state, or no result, goes on to
        // the removal.
        if (existing is { State: AppDashboard.Services.ElevatedLaunch.ElevatedTaskState.Missing }) return;

        var result = await FixRunner.ApplyAsync(new FixDescriptor
        {
            Kind = FixKind.ElevatedLaunchRemoveTask,
            ElevatedLaunch = new ElevatedLaunchFixArgs
            {
                AppId = app.Id,
                TaskName = taskName,
                DisplayName = app.Name
            }
        });

        // Success needs no message; a failure is both logged and shown, with the task name, so it
        // can be removed by hand.
        if (result.Success) return;

        Logger.Warn($"Left the elevated scheduled task '{taskName}' in place ({why}): {result.Message}", app.Name);
        MessageBox.Show(
            $"The scheduled task that started {app.Name} with administrator rights is still on this PC " +
            $"because {why} but removing the task was not approved.\n\n" +
            $"Task name: {taskName}\n\n" +
            "It has no schedule, so it will not start anything on its own. Remove it from " +
            "Windows Task Scheduler when convenient.",
            "Clinic Concierge", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string CurrentUserAccount()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().Name; }
        catch { return Environment.UserDomainName + "\\" + Environment.UserName; }
    }

    /// <summary>Startup check: elevated tasks whose app is no longer on this dashboard.
    /// Logs and announces them once and leaves them in place.</summary>
    public void ReportOrphanedElevatedTasks()
    {
        // Ids are collected on the calling thread before the background work starts. Only apps
        // with NeedsAdmin count, so a task whose app still exists but no longer needs rights is
        // reported as leftover.
        var known = _config.Apps.Where(a => a.NeedsAdmin).Select(a => a.Id)
            .ToHashSet(StringComparer.Ordinal);

        _ = Task.Run(() =>
        {
            // Tasks from which no app id can be read are ignored; only tasks that name an app
            // missing from the set are kept.
            var orphans = AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.ListRegistered()
                .Where(t => AppDashboard.Services.ElevatedLaunch.ElevatedLaunchTask.AppIdOf(t) is { } id && !known.Contains(id))
                .ToList();
            if (orphans.Count == 0) return;

            foreach (var t in orphans)
                Logger.Warn($"Elevated scheduled task '{t}' has no app on this dashboard. It has no schedule, so it starts nothing on its own; remove it from Windows Task Scheduler.", "Elevated launch");

            // One alert covers every leftover task, and its wording follows the count: 1 gives "1
            // leftover administrator task", 3 gives "3 leftover administrator tasks".
            Supervisor.Announce(new AppDashboard.Services.Alerts.AlertInfo(AppDashboard.Services.Alerts.AlertLevel.Warning,
                $"{orphans.Count} leftover administrator task{(orphans.Count == 1 ? "" : "s")}",
                $"Clinic Concierge found {orphans.Count} scheduled task{(orphans.Count == 1 ? "" : "s")} " +
                "that used to start an app with administrator rights but no longer belongs to one. " +
                "See View logs for the names."));
        });
    }

    /// <summary>
    /// A cancelled dialog changes nothing. Otherwise the settings are applied in place, then the
    /// startup entry, the watchdog, routines, services, the firewall and the portal are brought in
    /// line with them.
    /// </summary>
    private void OnOpenSettings()
    {
        var editor = new SettingsViewModel(_config.Settings, _availableServices);
        var dialog = new SettingsWindow { DataContext = editor, Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var before = _config.Settings;
        // The port and the LAN state are read before ApplyTo, so the firewall step below can
        // compare old against new.
        var priorPort = before.WebPortalPort;
        var prevLan = before.WebPortalEnabled && before.WebPortalAllowLan;

        editor.ApplyTo(_config.Settings);
        // Tells the Supervisor to pick up a possibly changed poll interval.
        Supervisor.UpdatePollInterval();

        // Startup/watchdog registration lives outside the config, so it is reconciled here
        // rather than going through Supervisor.
        StartupRegistration.Apply(_config.Settings.StartWithWindows);
        if (_config.Settings.WatchdogEnabled) Watchdog.Install();
        else Watchdog.Uninstall();

        // Saved before routines are synced, so the new settings are stored even if scheduling
        // fails.
        Persist();
        SyncRoutines(_config.Settings);
        RebuildServices();
        UpdateSummary();

        // Firewall rule follows the LAN toggle and port.
        var nowLan = _config.Settings.WebPortalEnabled && _config.Settings.WebPortalAllowLan;
        // Covers three cases. Turning LAN on opens the new port. Changing the port from 8080 to
        // 8081 while LAN stays on closes 8080 and opens 8081. Turning LAN off closes the port that
        // was in use before.
        if (nowLan)
        {
            // Re-apply if the LAN toggle just turned on, or if it stayed on but the port changed
            // (otherwise the firewall rule would keep pointing at the old port).
            if (!prevLan || priorPort != _config.Settings.WebPortalPort)
            {
                if (prevLan && priorPort != _config.Settings.WebPortalPort)
                    AppDashboard.Services.WebPortal.PortalNetwork.DisableLan(priorPort);
                AppDashboard.Services.WebPortal.PortalNetwork.EnableLan(_config.Settings.WebPortalPort);
            }
        }
        else if (prevLan)
        {
            AppDashboard.Services.WebPortal.PortalNetwork.DisableLan(priorPort);
        }

        (Application.Current as App)?.ApplyPortalSettings(!string.IsNullOrEmpty(editor.PendingPortalPassword));
    }

    /// <summary>Commit the schedule, and say so when routines that need administrator rights
    /// could not be registered.</summary>
    private static void SyncRoutines(GlobalSettings s)
    {
        if (RoutineScheduler.Sync(s.Routines) != RoutineSyncResult.Failed) return;
        if (!s.Routines.Any(r => r.Enabled && r.NeedsAdmin)) return;

        MessageBox.Show(
            "Couldn't schedule one or more maintenance routines.\n\n" +
            "Routines that restart a service or clear the print queue need administrator approval. " +
            "Choose Yes on the prompt, and make sure this account is a local administrator.",
            "Clinic Concierge", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Only an explicit true from the modal editor counts as saved.
    /// </summary>
    private bool ShowEditor(AppEditorViewModel editor)
    {
        var dialog = new AppEditorWindow
        {
            DataContext = editor,
            Owner = Application.Current?.MainWindow
        };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Counts how many app dependencies name each service, ignoring case, so "Spooler" on one app
    /// and "spooler" on another give one row with a count of 2. Services monitored only through
    /// settings are added with a count of 0, and the rows are sorted by name and refreshed.
    /// </summary>
    private void RebuildServices()
    {
        Services.Clear();
        var usage = _config.Apps
            .SelectMany(a => a.Dependencies.Select(d => d.ServiceName))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var n in _config.Settings.MonitoredServices.Where(n => !string.IsNullOrWhiteSpace(n)))
            usage.TryAdd(n, 0);

        foreach (var kv in usage.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            Services.Add(new ServiceStatusViewModel(kv.Key, kv.Value, _svc));
        foreach (var s in Services) s.Refresh();
    }

    private IReadOnlyList<string> BuildServiceList()
    {
        // Each discovered service gives its service name, not its display name. Dependency names
        // from apps are added, so a dependency on a service not installed here can still be chosen.
        var discovered = _svc.ListServices().Select(s => s.Name);
        var fromApps = _config.Apps.SelectMany(a => a.Dependencies.Select(d => d.ServiceName));
        // Merges both sources, drops blanks, removes duplicates that differ only in case, and
        // sorts by name.
        return discovered.Concat(fromApps)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>What an app's "Run with administrator rights" choice and its launch command were
    /// before the editor opened. The elevation task bakes them in, so a change to any means
    /// the task is stale and must be re-registered or torn down.</summary>
    private readonly record struct ElevatedLaunchState(bool NeedsAdmin, string Target, string Arguments, string WorkingDirectory)
    {
        /// <summary>
        /// Nulls are stored as empty strings, matching the ?? "" used on the live model in
        /// SyncElevatedLaunchAsync, so a null and an empty value count as unchanged.
        /// </summary>
        public static ElevatedLaunchState Of(ManagedApp a) =>
            new(a.NeedsAdmin, a.LaunchTarget ?? "", a.Arguments ?? "", a.WorkingDirectory ?? "");
        /// <summary>
        /// The earlier state for new apps: NeedsAdmin is false, so an app that needs rights always
        /// registers a task, and one that doesn't has nothing to remove.
        /// </summary>
        public static readonly ElevatedLaunchState None = new(false, "", "", "");
    }
}
