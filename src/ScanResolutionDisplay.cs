/*
 * Wraps a scan resolution for display, comparing and hashing by the wrapped resolution only.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.ViewModels
{
    public struct ScanResolutionDisplay
    {
        public ScanResolutionDisplay(ScanResolution resolution)
        {
            Resolution = resolution;
        }

        public override bool Equals(object obj)
        {
            if (obj is ScanResolutionDisplay resolutionDisplay)
            {
                return Resolution == resolutionDisplay.Resolution;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Resolution.GetHashCode();
        }

        public ScanResolution Resolution { get; }
        /// <summary>
        /// A resolution of 1920 by 1080 displays as "1920 x 1080".
        /// </summary>
        public string DisplayValue => $"{Resolution.Width} x {Resolution.Height}";
    }
}
