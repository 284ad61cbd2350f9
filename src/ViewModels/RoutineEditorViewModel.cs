using AppDashboard.Models;

namespace AppDashboard.ViewModels;

/// <summary>
/// Edits one maintenance routine. Placeholder until the editor is written.
/// </summary>
public sealed class RoutineEditorViewModel : ObservableObject
{
    public RoutineEditorViewModel(Routine routine, IReadOnlyList<string> services, bool isNew) =>
        throw new NotImplementedException();

    public event Action<bool>? RequestClose;

    /// <summary>The saved routine; null until Save.</summary>
    public Routine? Result { get; private set; }
}
