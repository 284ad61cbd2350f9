using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.ViewModels
{
    // Row tile for one troubleshooter in the picker.
    public sealed class TroubleshooterRowViewModel
    {
        /// <summary>
        /// The tile keeps the troubleshooter itself, so choosing passes back the same instance the
        /// tile was built from.
        /// </summary>
        public TroubleshooterRowViewModel(ITroubleshooter t, Action<ITroubleshooter> choose)
        {
            // Title and blurb are read once; a later change on the troubleshooter does not update
            // the tile.
            Title = t.Title;
            Blurb = t.Blurb;
            ChooseCommand = new RelayCommand(() => choose(t));
        }

        public string Title { get; }
        public string Blurb { get; }
        public RelayCommand ChooseCommand { get; }

        // One spoken line: the tile title plus its short description.
        public string AccessibleName => $"{Title}. {Blurb}";
    }
}
