using System.Windows;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.ViewModels;

/// <summary>
/// One entry in the fix list — a plain designed card until the assessment has run, and the
/// inline result of its fix afterwards.
/// </summary>
public sealed class FixViewModel : ObservableObject
{
    private readonly FixPlan _plan;

    private bool _showGuided;
    private string _inputValue;
    private bool _isBusy;
    private bool _resultShown;
    private bool _resultSuccess;
    private string _resultMessage = "";

    /// <summary>The one display model a fix is rendered from.</summary>
    public FixViewModel(FixPlan plan)
    {
        _plan = plan;
        // Guided steps start open when the plan leads with them or when there is no automatic fix,
        // so a card without a button never opens as an empty shell.
        _showGuided = plan.LeadWithGuided || !plan.AutoFixAvailable;
        _inputValue = "";
        // The can-execute check reads CanApply live, so the button's enabled state only refreshes
        // when the command manager requeries; ApplyAsync forces that at both ends.
        ApplyCommand = new RelayCommand(async () => await ApplyAsync(), () => CanApply);
        ToggleGuidedCommand = new RelayCommand(() => ShowGuided = !ShowGuided);
    }

    public string Title => _plan.Title;

    public string Problem => _plan.Problem;

    public bool IsReference => _plan.IsReference;

    /// <summary>"!" for a problem fix, "i" for a reference item — read straight off the card
    /// variant, no per-fix flag.</summary>
    public string HeaderGlyph => IsReference ? "i" : "!";

    /// <summary>The header glyph's accessible name. A colour-only or shape-only cue is
    /// not accessible on its own, so the word rides with the glyph.</summary>
    public string HeaderAccessibleName => IsReference ? "Information" : "Problem";

    public IReadOnlyList<string> PreviewSteps => _plan.PreviewSteps;

    public IReadOnlyList<string> GuidedSteps => _plan.GuidedSteps;

    public bool HasPreview => _plan.PreviewSteps.Count > 0;

    /// <summary>The preview teaser — shown before the result, since after the fix runs the
    /// summary line itself states the outcome.</summary>
    public Visibility PreviewVisibility =>
        HasPreview && !ResultShown ? Visibility.Visible : Visibility.Collapsed;

    public bool AutoFixAvailable => _plan.AutoFixAvailable;

    public string AutoFixButtonText => _plan.AutoFixButtonText;

    /// <summary>The primary button — absent when no automatic fix is available.</summary>
    public Visibility AutoFixVisibility =>
        AutoFixAvailable && !ResultShown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the guided steps are expanded.</summary>
    public bool ShowGuided
    {
        get => _showGuided;
        set
        {
            if (SetProperty(ref _showGuided, value))
            {
                OnPropertyChanged(nameof(GuidedVisibility));
            }

            // Raised even when the value is unchanged, so the toggle label is re-read on every
            // set.
            OnPropertyChanged(nameof(ToggleGuidedText));
        }
    }

    public Visibility GuidedVisibility =>
        ShowGuided && !ResultShown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Always present until the result lands: the designed fallback, whatever happens.</summary>
    public string ToggleGuidedText => ShowGuided ? "Hide the steps" : "Show me the steps";

    public Visibility ToggleGuidedVisibility =>
        ResultShown ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Whether this fix takes a value first.</summary>
    public bool HasInput => _plan.Input is not null;

    public Visibility InputVisibility =>
        HasInput && !ResultShown ? Visibility.Visible : Visibility.Collapsed;

    public string InputPrompt => _plan.Input?.Prompt ?? "";

    /// <inheritdoc cref="FixInput.Placeholder"/>
    public string InputPlaceholder => _plan.Input?.Placeholder ?? "";

    /// <inheritdoc cref="FixInput.PlaceholderLabel"/>
    public string InputPlaceholderLabel => _plan.Input?.PlaceholderLabel ?? "";

    /// <inheritdoc cref="FixInput.HasPlaceholder"/>
    public Visibility InputHintVisibility =>
        _plan.Input is { HasPlaceholder: true } && !ResultShown
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>The value typed by the person. Setting it re-evaluates the primary button.</summary>
    public string InputValue
    {
        get => _inputValue;
        set
        {
            if (SetProperty(ref _inputValue, value))
            {
                OnPropertyChanged(nameof(InputValid));
            }
        }
    }

    /// <summary>
    /// With no input the fix is always valid; otherwise the plan's own input rule decides, and each
    /// edit to InputValue re-raises this.
    /// </summary>
    public bool InputValid => !HasInput || _plan.Input!.IsValid(InputValue);

    /// <summary>While the fix is running. Shown as a busy state, not a result.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(BusyVisibility));
            }
        }
    }

    public Visibility BusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether this fix has produced a result. Replaces the button and the steps.</summary>
    public bool ResultShown
    {
        get => _resultShown;
        private set
        {
            if (SetProperty(ref _resultShown, value))
            {
                // Every visibility depends on ResultShown, so flipping it must refresh all
                // bindings at once or the button, steps and input would linger beside the result.
                RaiseAll();
            }
        }
    }

    /// <summary>True for a fix that reported success.</summary>
    public bool ResultSuccess
    {
        get => _resultSuccess;
        private set => SetProperty(ref _resultSuccess, value);
    }

    /// <inheritdoc cref="FixResult.Message"/>
    public string ResultMessage
    {
        get => _resultMessage;
        private set => SetProperty(ref _resultMessage, value);
    }

    public Visibility ResultVisibility =>
        ResultShown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Whether this fix reported success, so that a recheck of the list can be gated on it.
    /// </summary>
    public bool FixApplied { get; private set; }

    /// <summary>The primary button. Disabled while busy or once a result has landed.</summary>
    public RelayCommand ApplyCommand { get; }

    /// <summary>The designed fallback, always available.</summary>
    public RelayCommand ToggleGuidedCommand { get; }

    /// <summary>
    /// A descriptor is required as well as the availability flag, since ApplyAsync runs the
    /// descriptor and would have nothing to run without one.
    /// </summary>
    private bool CanApply => AutoFixAvailable && !IsBusy && !ResultShown && InputValid
                             && _plan.Descriptor is not null;

    private async Task ApplyAsync()
    {
        // Rechecked here because the command can still fire between a state change and the next
        // requery, such as a double click before IsBusy disables the button.
        if (!CanApply)
        {
            return;
        }

        var descriptor = _plan.Descriptor!;

        // Only an IP-address input is copied onto the printer, trimmed of surrounding spaces;
        // other input kinds are validated but not written into the descriptor.
        if (HasInput && _plan.Input!.Kind == FixInputKind.Ip && descriptor.Printer is not null)
        {
            descriptor.Printer.HostAddress = InputValue.Trim();
        }

        IsBusy = true;
        // Requery at once so the button greys out while the fix runs, not at the next incidental
        // input event.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        FixResult result;
        try
        {
            result = await FixRunner.ApplyAsync(descriptor);
        }
        catch (System.Exception ex)
        {
            // Any exception becomes a failed result, so the card always lands on a result instead
            // of staying busy.
            result = FixResult.Fail($"The fix could not run: {ex.Message}");
        }

        IsBusy = false;
        ResultSuccess = result.Success;
        ResultMessage = result.Message;
        // Results are assigned before ResultShown, whose change raises every property, so the
        // result panel first appears with its final text and colour.
        FixApplied = result.Success;
        // There is no path back to false, so each card shows one result and the fix cannot be
        // applied twice.
        ResultShown = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}
