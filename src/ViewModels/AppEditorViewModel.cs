using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Profiles;

namespace AppDashboard.ViewModels;

/// <summary>
/// Edits one ManagedApp's fields and dependencies. Placeholder until the editor is written.
/// </summary>
public sealed class AppEditorViewModel : ObservableObject
{
    public AppEditorViewModel(ManagedApp app, IReadOnlyList<string> services, int defaultDelaySeconds,
        bool isNew, ProfileCatalog profiles, ServiceMonitor monitor) => throw new NotImplementedException();

    public event Action<bool>? RequestClose;

    public bool DeleteRequested => throw new NotImplementedException();

    /// <summary>"2 of 3" when several dropped files are queued; null for one.</summary>
    public string? QueueLabel { get; set; }
}
