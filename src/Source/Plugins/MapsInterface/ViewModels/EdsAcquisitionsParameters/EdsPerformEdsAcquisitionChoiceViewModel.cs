/*
 * Wraps an EDS acquisition choice and exposes its enabled flag for binding; the flag is stored
 * only in the wrapped object, and every set raises PropertyChanged even when the value is
 * unchanged.
 */
namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    using Maps.Plugins.Interfaces.Eds;

    public class EdsPerformEdsAcquisitionChoiceViewModel : ViewModelBase
    {
        private readonly IEdsPerformEdsAcquisitionChoice edsAcquisitionParameter;

        public bool EdsAcquisitionEnabled
        {
            get => this.edsAcquisitionParameter.IsEnabled;

            set
            {
                this.edsAcquisitionParameter.IsEnabled = value;
                this.OnPropertyChanged(nameof(this.EdsAcquisitionEnabled));
            }
        }

        public EdsPerformEdsAcquisitionChoiceViewModel(IEdsPerformEdsAcquisitionChoice edsAcquisitionParameter)
        {
            this.edsAcquisitionParameter = edsAcquisitionParameter;
        }
    }
}
