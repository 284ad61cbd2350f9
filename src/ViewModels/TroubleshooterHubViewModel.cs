using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AppDashboard.Services;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.ViewModels
{
    /// <summary>
    /// One problem row in the result of a fix-it tool, with a Fix command that opens its plan.
    /// </summary>
    public sealed class ProblemRowViewModel
    {
        private readonly Problem _problem;

        public ProblemRowViewModel(Problem problem, Action<Problem> fix)
        {
            _problem = problem;
            // The command captures this row's Problem, so the hub's handler receives the finding
            // that was clicked. The row holds no fix logic of its own.
            FixCommand = new RelayCommand(() => fix(problem));
        }

        public string Title => _problem.Title;
        public string Detail => _problem.Detail;

        /// <summary>
        /// Any severity other than Advisory or Reference, including one added later, maps to Crit.
        /// An unrecognised finding therefore reads as broken rather than fine.
        /// </summary>
        private Tone Tone => _problem.Severity switch
        {
            ProblemSeverity.Advisory => Tone.Warn,
            ProblemSeverity.Reference => Tone.Neutral,
            _ => Tone.Crit,
        };

        // The colour follows from what the finding means, not from a hand-picked hex per row.
        public System.Windows.Media.Brush SeverityBrush => Palette.Fill(Tone);
        public System.Windows.Media.Brush SeverityBgBrush => Palette.Tint(Tone);
        public System.Windows.Media.Brush SeverityInkBrush => Palette.Ink(Tone);

        /// <summary>
        /// The state spelled out. The brush above is decoration on top of it, so a reader who
        /// cannot see the colour - or does not see a colour at all - still gets this.
        /// </summary>
        public string SeverityLabel => _problem.Severity switch
        {
            ProblemSeverity.Advisory => "Heads up",
            ProblemSeverity.Reference => "Reference",
            _ => "Not working",
        };

        public RelayCommand FixCommand { get; }

        /// <summary>
        /// Read out as one phrase, for example "Title. Not working. Detail", so the severity
        /// reaches a screen reader in words and not only as a colour.
        /// </summary>
        public string AccessibleName => $"{Title}. {SeverityLabel}. {Detail}";
    }

    /// <summary>
    /// The troubleshooter hub. The screen is a list of problems until one is clicked; after
    /// that it shows that tool's diagnosis and stays there until the person steps back.
    /// </summary>
    public sealed class TroubleshooterHubViewModel : ObservableObject
    {
        private readonly IReadOnlyList<ITroubleshooter> _all;
        private readonly Func<FixPlan, bool> _showFix;
        private readonly Services.Platform.MachineFacts _facts;

        private ITroubleshooter? _chosen;
        private bool _showAll;
        private bool _isBusy;
        private bool _hasRun;
        private int _runs;

        public ObservableCollection<TroubleshooterRowViewModel> Troubleshooters { get; } = new();
        public ObservableCollection<ProblemRowViewModel> Problems { get; } = new();

        /// <summary>
        /// <paramref name="showFix"/> opens a confirm page for a plan and reports whether it
        /// ran - which is how the result is refreshed after a repair.
        /// </summary>
        public TroubleshooterHubViewModel(IReadOnlyList<ITroubleshooter> troubleshooters,
                                          Services.Platform.MachineFacts facts,
                                          Func<FixPlan, bool> showFix)
        {
            _all = troubleshooters;
            _facts = facts;
            _showFix = showFix;

            BackCommand = new RelayCommand(GoBack);
            ToggleShowAllCommand = new RelayCommand(() => ShowAll = !ShowAll);
            // Rescan can run only with a tool chosen and no diagnosis already in progress.
            RescanCommand = new RelayCommand(async () => await RunAsync(),
                                             () => _chosen != null && !IsBusy);

            BuildList();
        }

        public RelayCommand BackCommand { get; }
        public RelayCommand ToggleShowAllCommand { get; }
        public RelayCommand RescanCommand { get; }

        /// <summary>
        /// Off, only the tools that make sense on this machine are listed. On, all of them -
        /// for the case where detection has it wrong.
        /// </summary>
        public bool ShowAll
        {
            get => _showAll;
            set
            {
                if (SetProperty(ref _showAll, value))
                {
                    BuildList();
                    OnPropertyChanged(nameof(ShowAllText));
                }
            }
        }

        public string ShowAllText => ShowAll ? "Show only what applies here" : "Show all";

        /// <summary>"Show all" is only worth offering when there is something hidden to show.</summary>
        public Visibility ShowAllVisibility =>
            _all.Count(t => t.AppliesTo(_facts)) < _all.Count ? Visibility.Visible : Visibility.Collapsed;

        private void BuildList()
        {
            Troubleshooters.Clear();
            // The list is rebuilt from scratch on every toggle, so each row view model is new each
            // time.
            foreach (var t in _all.Where(t => ShowAll || t.AppliesTo(_facts)))
                Troubleshooters.Add(new TroubleshooterRowViewModel(t, Choose));
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Every stage visibility depends on the combination of chosen, busy and run. Any
            // change to one flag therefore re-raises all of them.
            private set { if (SetProperty(ref _isBusy, value)) RaiseStage(); }
        }

        /// <summary>True once the current tool has been run, whether or not it found anything.</summary>
        public bool HasRun
        {
            get => _hasRun;
            private set { if (SetProperty(ref _hasRun, value)) RaiseStage(); }
        }

        public Visibility ChooseVisibility => _chosen == null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Results need a finished run. Without HasRun, the empty list during the busy phase would
        /// show as "nothing found".
        /// </summary>
        public Visibility ResultsVisibility => _chosen != null && !IsBusy && HasRun
            ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BackVisibility => _chosen != null ? Visibility.Visible : Visibility.Collapsed;

        public string Heading => _chosen?.Title ?? "What is going wrong?";
        public string SubHeading => _chosen?.Blurb ?? "Pick what you are seeing and Concierge will take a look.";
        public string NothingFoundText => _chosen?.NothingFound ?? "Nothing looks wrong.";
        public Visibility NothingFoundVisibility =>
            ResultsVisibility == Visibility.Visible && Problems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        private void RaiseStage()
        {
            OnPropertyChanged(nameof(ChooseVisibility));
            OnPropertyChanged(nameof(BusyVisibility));
            OnPropertyChanged(nameof(ResultsVisibility));
            OnPropertyChanged(nameof(BackVisibility));
            OnPropertyChanged(nameof(Heading));
            OnPropertyChanged(nameof(SubHeading));
            OnPropertyChanged(nameof(NothingFoundText));
            OnPropertyChanged(nameof(NothingFoundVisibility));
        }

        /// <summary>
        /// This is async void because it is a row callback. RunAsync catches diagnosis failures
        /// itself. The tool is set and the old results cleared before the run, so stale findings
        /// never appear under the new heading.
        /// </summary>
        private async void Choose(ITroubleshooter t)
        {
            _chosen = t;
            HasRun = false;
            Problems.Clear();
            // HasRun raises only when its value changes. This explicit raise covers the switch of
            // _chosen when HasRun was already false.
            RaiseStage();
            await RunAsync();
        }

        private void GoBack()
        {
            _chosen = null;
            HasRun = false;
            Problems.Clear();
            // Needed for the same reason as in Choose: HasRun may not have changed, but _chosen
            // has.
            RaiseStage();
        }

        private async Task RunAsync()
        {
            if (_chosen == null) return;
            // The tool and run number are kept, because the person can step back or choose
            // another tool while this run is awaited.
            var tool = _chosen;
            var run = ++_runs;
            IsBusy = true;
            // Cleared again so that a rescan replaces the list instead of appending to it.
            Problems.Clear();

            IReadOnlyList<Problem> found;
            try
            {
                // The diagnosis cannot be cancelled. Stepping back while it runs does not stop it.
                found = await tool.DiagnoseAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Name the failure in the log rather than leaving no trail.
                Logger.Warn($"Troubleshooter '{tool.Id}' could not finish: {ex.Message}", "Hub");
                // A failed run ends like a run with no findings: the result stage shows with the
                // tool's NothingFound text.
                found = Array.Empty<Problem>();
            }

            // A newer run has started since; its findings and busy flag are the ones shown.
            if (run != _runs) return;

            // Problems are added before the flags flip, so the stage raised by the setters below
            // already sees the final count.
            foreach (var p in found) Problems.Add(new ProblemRowViewModel(p, OpenFix));

            IsBusy = false;
            HasRun = true;
            RaiseStage();
        }

        /// <summary>
        /// This is async void because it is a row command. Every exception from building the plan
        /// is caught below, so none escapes onto the dispatcher.
        /// </summary>
        private async void OpenFix(Problem problem)
        {
            FixPlan plan;
            try
            {
                // A plan that cannot be built must cost one refusal, not the app.
                plan = await Task.Run(problem.PlanFix);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not prepare a fix: {ex.Message}", "Hub");
                return;
            }

            // Only a plan that actually ran triggers a fresh diagnosis. Cancelling leaves the
            // current results as they are.
            if (_showFix(plan))
                await RunAsync();
        }
    }
}
