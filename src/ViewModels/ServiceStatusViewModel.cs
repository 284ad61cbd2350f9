using System.ServiceProcess;
using System.Windows.Media;
using AppDashboard.Services;

namespace AppDashboard.ViewModels;

/// <summary>
/// One row of the dashboard's services section: a Windows service the apps wait on, or one
/// monitored from settings. The state is read again on each <see cref="Refresh"/>.
/// </summary>
public sealed class ServiceStatusViewModel : ObservableObject
{
    private readonly ServiceMonitor _monitor;
    /// <summary>How many apps wait on the service; 0 when it is only monitored from settings.</summary>
    private readonly int _usedBy;
    private ServiceControllerStatus? _status;

    public ServiceStatusViewModel(string name, int usedByCount, ServiceMonitor monitor)
    {
        Name = name;
        _usedBy = usedByCount;
        _monitor = monitor;
    }

    public string Name { get; }

    public string UsedByText => _usedBy switch
    {
        0 => "Monitored from settings",
        1 => "Used by 1 app",
        _ => $"Used by {_usedBy} apps"
    };

    /// <summary>
    /// A null status means the service is not installed here (or Windows would not say).
    /// </summary>
    public string StateText => _status switch
    {
        null => "Not installed",
        ServiceControllerStatus.Running => "Running",
        ServiceControllerStatus.Stopped => "Stopped",
        ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => "Starting…",
        ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => "Stopping…",
        _ => "Paused"
    };

    public Brush Fill => Palette.Fill(ToneOf(_status));
    public Brush Tint => Palette.Tint(ToneOf(_status));
    public Brush Ink => Palette.Ink(ToneOf(_status));

    /// <summary>Reads the service's state again and raises the row when it changed.</summary>
    public void Refresh()
    {
        var status = _monitor.StatusOf(Name);
        if (status == _status) return;
        _status = status;
        RaiseAll();
    }

    /// <summary>
    /// Raising the brushes makes each be looked up again in the current resources.
    /// </summary>
    public void RaiseTheme()
    {
        OnPropertyChanged(nameof(Fill));
        OnPropertyChanged(nameof(Tint));
        OnPropertyChanged(nameof(Ink));
    }

    /// <summary>
    /// Stopped shows as Crit, a service that is not installed as Neutral, and one on its way up
    /// or down (or paused) as Warn.
    /// </summary>
    private static Tone ToneOf(ServiceControllerStatus? s) => s switch
    {
        ServiceControllerStatus.Running => Tone.Good,
        ServiceControllerStatus.Stopped => Tone.Crit,
        null => Tone.Neutral,
        _ => Tone.Warn
    };
}
