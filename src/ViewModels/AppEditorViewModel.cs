using System.Collections.ObjectModel;
using System.IO;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Profiles;

namespace AppDashboard.ViewModels;

/// <summary>
/// Edits one ManagedApp's fields and dependencies in the app editor dialog.
/// </summary>
public sealed class AppEditorViewModel : ObservableObject
{
    private readonly ManagedApp _app;
    private readonly ProfileCatalog _profiles;
    private string _name, _launchTarget, _arguments, _category;
    private string? _workingDirectory, _watchProcessName, _profileNote, _error;
    private bool _autoRestart, _needsAdmin;
    private StopBehavior _stopBehavior;

    /// <summary>
    /// Copies every value up front so edits stay in the view model until Save; Cancel leaves the
    /// app untouched.
    /// </summary>
    public AppEditorViewModel(ManagedApp app, IReadOnlyList<string> services, int defaultDelaySeconds,
        bool isNew, ProfileCatalog profiles, ServiceMonitor monitor)
    {
        _app = app;
        _profiles = profiles;
        AvailableServices = services;
        IsNew = isNew;
        _name = app.Name;
        _launchTarget = app.LaunchTarget;
        _arguments = app.Arguments;
        _workingDirectory = app.WorkingDirectory;
        _watchProcessName = app.WatchProcessName;
        _category = app.Category;
        _autoRestart = app.AutoRestart;
        _needsAdmin = app.NeedsAdmin;
        _stopBehavior = app.StopBehavior;
        foreach (var d in app.Dependencies) Dependencies.Add(new DependencyRow(monitor, d.ServiceName, d.DelaySeconds));
        MatchProfile();

        // A new row starts with no service chosen and the default wait from settings.
        AddDependencyCommand = new RelayCommand(() => Dependencies.Add(new DependencyRow(monitor, "", defaultDelaySeconds)));
        RemoveDependencyCommand = new RelayCommand(p => { if (p is DependencyRow row) Dependencies.Remove(row); });
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        DeleteCommand = new RelayCommand(() => { DeleteRequested = true; RequestClose?.Invoke(true); });
    }

    public event Action<bool>? RequestClose;

    /// <summary>Set by Delete; the dialog then closes with true and the owner removes the app.</summary>
    public bool DeleteRequested { get; private set; }

    /// <summary>"2 of 3" when several dropped files are queued; null for one.</summary>
    public string? QueueLabel { get; set; }

    /// <summary>Delete is offered only for an app that is already on the dashboard.</summary>
    public bool IsNew { get; }
    public bool CanDelete => !IsNew;
    public string Title => IsNew ? "Add app" : "Edit app";

    public IReadOnlyList<string> AvailableServices { get; }
    public ObservableCollection<DependencyRow> Dependencies { get; } = new();

    public IReadOnlyList<KeyValuePair<StopBehavior, string>> StopOptions { get; } =
    [
        new(StopBehavior.Graceful, "Ask it to close"),
        new(StopBehavior.ForceTerminate, "End it at once"),
    ];

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>Each change is matched against the app profiles again.</summary>
    public string LaunchTarget
    {
        get => _launchTarget;
        set { if (SetProperty(ref _launchTarget, value)) MatchProfile(); }
    }

    public string Arguments { get => _arguments; set => SetProperty(ref _arguments, value); }
    public string? WorkingDirectory { get => _workingDirectory; set => SetProperty(ref _workingDirectory, value); }
    public string? WatchProcessName { get => _watchProcessName; set => SetProperty(ref _watchProcessName, value); }
    public string Category { get => _category; set => SetProperty(ref _category, value); }
    public bool AutoRestart { get => _autoRestart; set => SetProperty(ref _autoRestart, value); }
    public bool NeedsAdmin { get => _needsAdmin; set => SetProperty(ref _needsAdmin, value); }
    public StopBehavior StopBehavior { get => _stopBehavior; set => SetProperty(ref _stopBehavior, value); }

    /// <summary>Which app profile the launch target matches; null when none does.</summary>
    public string? ProfileNote { get => _profileNote; private set => SetProperty(ref _profileNote, value); }

    /// <summary>Why Save was refused; null once it succeeds.</summary>
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }

    public RelayCommand AddDependencyCommand { get; }
    public RelayCommand RemoveDependencyCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>
    /// A matched profile fills a blank WatchProcessName from the program file name it matches on;
    /// one without a file name criterion fills nothing.
    /// </summary>
    private void MatchProfile()
    {
        var profile = _profiles.Match(_launchTarget);
        ProfileNote = profile is null ? null : $"Recognised as {profile.Name ?? "a known app"}.";
        if (profile?.Match?.FileName is { } file && !string.IsNullOrWhiteSpace(file)
            && string.IsNullOrWhiteSpace(WatchProcessName))
            WatchProcessName = Path.GetFileNameWithoutExtension(file.Trim());
    }

    /// <summary>
    /// Writes the edits into the app and closes with true. Blank optional fields are stored as
    /// null, and dependency rows with no service chosen are dropped.
    /// </summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(LaunchTarget))
        {
            Error = "Enter a name and the program to start.";
            return;
        }

        Error = null;
        _app.Name = Name.Trim();
        _app.LaunchTarget = LaunchTarget.Trim();
        _app.Arguments = Arguments;
        _app.WorkingDirectory = string.IsNullOrWhiteSpace(WorkingDirectory) ? null : WorkingDirectory.Trim();
        _app.WatchProcessName = string.IsNullOrWhiteSpace(WatchProcessName) ? null : WatchProcessName.Trim();
        _app.Category = Category;
        _app.AutoRestart = AutoRestart;
        _app.NeedsAdmin = NeedsAdmin;
        _app.StopBehavior = StopBehavior;
        _app.Dependencies = Dependencies
            .Where(d => !string.IsNullOrWhiteSpace(d.ServiceName))
            .Select(d => new ServiceDependency { ServiceName = d.ServiceName.Trim(), DelaySeconds = d.DelaySeconds })
            .ToList();
        RequestClose?.Invoke(true);
    }

    /// <summary>One service the app waits for, and how long to wait after it is running.</summary>
    public sealed class DependencyRow : ObservableObject
    {
        private readonly ServiceMonitor _monitor;
        private string _serviceName;
        private int _delaySeconds;
        private ServiceResolution? _resolution;

        public DependencyRow(ServiceMonitor monitor, string serviceName, int delaySeconds)
        {
            _monitor = monitor;
            _serviceName = serviceName;
            _delaySeconds = delaySeconds;
            UseStandInCommand = new RelayCommand(() => { if (StandIn is { } name) ServiceName = name; });
        }

        /// <summary>A change drops the last resolution, so the offer is worked out again.</summary>
        public string ServiceName
        {
            get => _serviceName;
            set
            {
                if (!SetProperty(ref _serviceName, value)) return;
                _resolution = null;
                OnPropertyChanged(nameof(StandIn));
            }
        }

        public int DelaySeconds { get => _delaySeconds; set => SetProperty(ref _delaySeconds, value); }

        /// <summary>
        /// The one database engine installed here, when the chosen service is not installed and
        /// ServiceMonitor resolves that engine instead; otherwise null. Resolved when the dialog
        /// first asks, not when the editor is made.
        /// </summary>
        public string? StandIn =>
            (_resolution ??= _monitor.Resolve(_serviceName)) is { IsStandIn: true } r ? r.ServiceName : null;

        public RelayCommand UseStandInCommand { get; }
    }
}
