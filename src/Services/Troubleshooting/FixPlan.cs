namespace AppDashboard.Services.Troubleshooting;

/// <summary>
/// What a detail screen shows: a plain-language picture of the change, and the
/// guided steps to do it yourself. <see cref="AutoFixButtonText"/> names the change
/// on the automatic-fix button. <see cref="AutoFixAvailable"/> says whether the fix
/// can be applied automatically; the guided steps are shown either way, so the work
/// is never refused. Pure data: no interface, so this is unit-testable.
/// <para>
/// <see cref="IsReference"/> marks a card with nothing to diagnose, such as a
/// reference link. Defaults to false.
/// </para>
/// </summary>
public sealed record FixPlan(
    string Title,
    string Problem,
    IReadOnlyList<string> PreviewSteps,
    IReadOnlyList<string> GuidedSteps,
    bool AutoFixAvailable,
    bool LeadWithGuided,
    FixDescriptor? Descriptor,
    FixInput? Input,
    string AutoFixButtonText = "Let Concierge fix it",
    bool IsReference = false)
{
    /// <summary>
    /// Builds a card with only guided steps: no preview, no descriptor or input, and the automatic
    /// fix is off, so the detail screen always leads with the do-it-yourself steps.
    /// </summary>
    public static FixPlan Guided(string title, string problem, IReadOnlyList<string> steps, bool isReference = false) =>
        new(title, problem, Array.Empty<string>(), steps, AutoFixAvailable: false, LeadWithGuided: true,
            Descriptor: null, Input: null, IsReference: isReference);
}
