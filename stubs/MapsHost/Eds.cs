// Stand-ins for the EDS choice objects that the MAPS application hands to the EDS view models.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Eds;

namespace MapsHost
{
    public class EdsPerformEdsAcquisitionChoice : IEdsPerformEdsAcquisitionChoice
    {
        public bool IsEnabled { get; set; }
    }

    public class EdsRelativeResolutionChoice : IEdsRelativeResolutionChoice
    {
        public IEnumerable<string> EdsResolutions { get; private set; } = new string[0];

        public string SelectedEdsResolutionOption { get; set; }

        public event EventHandler EdsResolutionsChanged;

        /// <summary>
        /// Sets the resolutions that the detector offers, as a new detector setting does
        /// </summary>
        public void SetResolutions(IEnumerable<string> resolutions)
        {
            EdsResolutions = resolutions;
            EdsResolutionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
