/*
 * Exposes an EDS resolution source's option list and selected option to the view. Selection reads
 * and writes pass straight through to the source. The list is a snapshot copied from the source,
 * rebuilt each time the source raises its change event and followed by change notifications for
 * both properties. The subscription made in the constructor is removed when the view model is
 * disposed with disposing set to true.
 */
namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Maps.Plugins.Interfaces.Eds;

    public class EdsRelativeResolutionChoiceViewModel : ViewModelBase
    {
        private readonly IEdsRelativeResolutionChoice edsResolution;

        public ObservableCollection<string> EdsResolutions { get; private set; }

        public string SelectedEdsResolution
        {
            get => this.edsResolution.SelectedEdsResolutionOption;

            set => this.edsResolution.SelectedEdsResolutionOption = value;
        }

        public EdsRelativeResolutionChoiceViewModel(IEdsRelativeResolutionChoice edsResolution)
        {
            this.edsResolution = edsResolution;
            this.edsResolution.EdsResolutionsChanged += this.EdsResolution_EdsResolutionsChanged;
            this.EdsResolutions = new ObservableCollection<string>(edsResolution.EdsResolutions.ToList());
        }

        private void EdsResolution_EdsResolutionsChanged(object sender, System.EventArgs e)
        {
            // Replaces the collection rather than editing it, so bound views pick up the new list
            // only through the EdsResolutions notification below.
            this.EdsResolutions = new ObservableCollection<string>(this.edsResolution.EdsResolutions.ToList());
            this.OnPropertyChanged(nameof(this.SelectedEdsResolution));
            this.OnPropertyChanged(nameof(this.EdsResolutions));
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.edsResolution.EdsResolutionsChanged -= this.EdsResolution_EdsResolutionsChanged;
            }

            base.OnDispose(disposing);
        }
    }
}
