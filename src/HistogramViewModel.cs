/*
 * Holds a lower and an upper gray threshold over an intensity histogram and keeps the bound
 * display state in step with them. Setting GrayMin or GrayMax floors the value on integer ranges,
 * keeps the pair ordered, raises property notifications, recounts how many histogram values fall
 * below, between and above the thresholds, and then raises its own changed event. UpdateHistogram
 * loads a new histogram and sets RangeMin and RangeMax before the thresholds, because the
 * threshold setters read RangeMax to decide on flooring. AutoStretch resets both thresholds from
 * tail percentages in the configured histogram settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Types;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Decimal = Maps.Common.Types.Decimal;
namespace Maps.Plugins.ViewModels
{
    public class HistogramViewModel : ViewModelBase
    {
        private double grayMax;
        private double grayMin;
        private double rangeMax;
        private double rangeMin;
        private double smallChange;
        private double largeChange;
        private IHistogram histogram;
        private Percentage lowHistogramPercentage;
        private Percentage midHistogramPercentage;
        private Percentage highHistogramPercentage;
        private bool upperHistogramPercentageVisible;
        private bool lowerHistogramPercentageVisible;
        private bool segmentVisible;

        /// <summary>
        /// Resolved from the configuration service on every read, so each use in AutoStretch
        /// repeats the lookup and sees the current settings object.
        /// </summary>
        private IHistogramSettings histogramSettings => MapsServices.GetService<IConfigurationService>().GetSettings<IHistogramSettings>();

        /// <summary>
        /// Raised last in the setter, after the property notifications and the percentage recount.
        /// </summary>
        public event EventHandler GrayMaxChanged;

        public event EventHandler GrayMinChanged;
        
        public double GrayMax
        {
            get => grayMax;
            // Floors before clamping, so the stored value is whole on integer ranges.
            // Notifications and GrayMaxChanged fire on every assignment, even when the value is
            // unchanged.
            set
            {
                grayMax = value;
                    
                if (RangeMax > 1)
                {
                    //For ValueTypes.UInt16 we don't want a fraction. Lets clip to the floor.
                    grayMax = Math.Floor(grayMax); 
                }


                // The lower bound wins a conflict and the upper threshold is pushed one unit above
                // it: with grayMin 100, assigning 50 stores 101.
                if (grayMax < grayMin)
                {
                    grayMax = grayMin + 1;
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(GrayMaxFloat));
                UpdateHistogramPercentage();

                GrayMaxChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public double GrayMin
        {
            get => grayMin;
            set
            {
                grayMin = value;
                    
                if (RangeMax > 1)
                {
                    //For ValueTypes.UInt16 we don't want a fraction. Lets clip to the floor.
                    grayMin = Math.Floor(grayMin); 
                }


                // The clamp is skipped while grayMax is 0, so before any upper threshold is set
                // any lower value is accepted. With grayMax 200, assigning 300 stores 199.
                if (grayMax > 0 && grayMin > grayMax)
                {
                    grayMin = grayMax - 1;
                }
                    

                OnPropertyChanged();
                OnPropertyChanged(nameof(GrayMinFloat));
                UpdateHistogramPercentage();

                GrayMinChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exposes GrayMin as a fraction of RangeMax. On ranges above 1 the setter's
        /// Convert.ToUInt16 rounds to the nearest whole number, with halves going to even, and
        /// throws OverflowException outside 0 to 65535. With RangeMax 65535, 0.5 gives 32767.5,
        /// which becomes 32768.
        /// </summary>
        public double GrayMinFloat
        {
            get => GrayMin / RangeMax;
            set => GrayMin = RangeMax > 1 ? Convert.ToUInt16(value * RangeMax) : value * RangeMax;
        }

        /// <summary>
        /// Uses the same scaling as GrayMinFloat, applied to GrayMax.
        /// </summary>
        public double GrayMaxFloat
        {
            get => GrayMax / RangeMax;
            set => GrayMax = RangeMax > 1 ? Convert.ToUInt16(value * RangeMax) : value * RangeMax;
        }

        /// <summary>
        /// Also derives the slider step sizes. LargeChange is a tenth of the range and SmallChange
        /// a hundredth, both floored when the range is above 1. A range of 65535 gives 6553 and
        /// 655; a range of 1 gives 0.1 and 0.01.
        /// </summary>
        public double RangeMax
        {
            get => rangeMax;
            set
            {
                // Skipped when Decimal.DoubleEqualsWithDelta reports the new value equal to the
                // current one, so reloading the same range neither notifies nor recomputes the
                // steps.
                if (!Decimal.DoubleEqualsWithDelta(value, rangeMax))
                {
                    rangeMax = value;
                    var large = 0.1 * rangeMax;
                    var small = 0.01 * rangeMax;
                    if (rangeMax > 1)
                    {
                        LargeChange = Math.Floor(large);
                        SmallChange = Math.Floor(small);
                    }
                    else
                    {
                        LargeChange = large;
                        SmallChange = small;
                    }
                    OnPropertyChanged();
                }
            }
        }

        public double RangeMin
        {
            get => rangeMin;
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, rangeMin))
                {
                    rangeMin = value;
                    OnPropertyChanged();
                }
            }
        }

        public double SmallChange
        {
            get => smallChange;
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, smallChange))
                {
                    smallChange = value;
                    OnPropertyChanged();
                }
            }
        }

        public double LargeChange
        {
            get => largeChange;
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, largeChange))
                {
                    largeChange = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Setting this does not recompute the percentages. They refresh on the next GrayMin or
        /// GrayMax assignment, which UpdateHistogram always makes for a histogram with values.
        /// </summary>
        public IHistogram Histogram
        {
            get => histogram;
            set
            {
                histogram = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Share of all values below GrayMin; only UpdateHistogramPercentage writes it.
        /// </summary>
        public Percentage LowHistogramPercentage
        {
            get => lowHistogramPercentage;
            set
            {
                lowHistogramPercentage = value;
                OnPropertyChanged();
            }
        }

        public Percentage MidHistogramPercentage
        {
            get => midHistogramPercentage;
            set
            {
                midHistogramPercentage = value;
                OnPropertyChanged();
            }
        }

        public Percentage HighHistogramPercentage
        {
            get => highHistogramPercentage;
            set
            {
                highHistogramPercentage = value;
                OnPropertyChanged();
            }
        }

        public bool UpperHistogramPercentageVisible
        {
            get => upperHistogramPercentageVisible;
            set
            {
                upperHistogramPercentageVisible = value;
                OnPropertyChanged();
            }
        }
        
        public bool MiddleHistogramPercentageVisible
        {
            get => middleHistogramPercentageVisible;
            set
            {
                middleHistogramPercentageVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, while the upper and lower visibility flags start false.
        /// </summary>
        private bool middleHistogramPercentageVisible = true;

        public bool LowerHistogramPercentageVisible
        {
            get => lowerHistogramPercentageVisible;
            set
            {
                lowerHistogramPercentageVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike the percentage and visibility setters above, this setter and the two segment
        /// color setters notify only on an actual change.
        /// </summary>
        public bool SegmentVisible
        {
            get => segmentVisible;
            set
            {
                if (segmentVisible != value)
                {
                    segmentVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public Color SegmentMinColor
        {
            get => segmentMinColor;
            set
            {
                if (segmentMinColor != value)
                {
                    segmentMinColor = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Both segment colors start black.
        /// </summary>
        private Color segmentMinColor = Colors.Black;

        private Color segmentMaxColor = Colors.Black;

        public Color SegmentMaxColor
        {
            get => segmentMaxColor;
            set
            {
                if (segmentMaxColor != value)
                {
                    segmentMaxColor = value;
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Sizes come from the orientation. Vertical is a fixed 120 by 400, stretched vertically;
        /// horizontal is 20 high with a NaN width, which WPF treats as automatic, stretched
        /// horizontally. The alignment left unset keeps its default: Center horizontally, or Top
        /// vertically as that enum's zero value.
        /// </summary>
        public HistogramViewModel(Orientation orientation = Orientation.Vertical)
        {
            Orientation = orientation;

            if (Orientation == Orientation.Vertical)
            {
                Width = 120;
                Height = 400;
                VerticalAlignment = VerticalAlignment.Stretch;
            }
            else
            {
                Height = 20;
                Width = double.NaN;
                HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }

        public Orientation Orientation { get; }

        public HorizontalAlignment HorizontalAlignment { get; } = HorizontalAlignment.Center;

        public VerticalAlignment VerticalAlignment { get; }

        public double Width { get; }

        public double Height { get; }

        /// <summary>
        /// Both are plain auto-properties without change notification, so bindings see only values
        /// set before they first read them.
        /// </summary>
        public bool CanAdjustUpperSlider { get; set; }

        public bool ThumbNumberVisible { get; set; } = true;

        /// <summary>
        /// Maps each threshold to a bin index by its position between the histogram's minimum and
        /// maximum intensity. It then sums the bins below the low index, from the low through the
        /// high index inclusive, and above it, as percentages of NumValues. Does nothing without a
        /// histogram.
        /// </summary>
        private void UpdateHistogramPercentage()
        {
            if (Histogram != null)
            {
                var totalPixels = Histogram.NumValues;
                var pixelIntensityRange = Histogram.MaxPixelIntensity - Histogram.MinPixelIntensity;
                var lowPercent = (GrayMin - Histogram.MinPixelIntensity) / pixelIntensityRange;
                // A zero-width intensity range, or a threshold outside the range, gives NaN or a
                // fraction beyond 0..1. The low end then falls back to the first bin and the high
                // end to the last.
                if (double.IsNaN(lowPercent) || lowPercent < 0 || lowPercent > 1)
                {
                    lowPercent = 0;
                }

                // With intensities 0..1000, 256 bins and GrayMin 250, the fraction 0.25 times 255
                // is 63.75, rounded to index 64. GrayMax 750 gives 191.25, index 191. Bins 0 to 63
                // count as low, 64 to 191 as mid, and 192 to 255 as high.
                var lowIndex = Convert.ToUInt16(lowPercent * (Histogram.NumBins - 1));
                var highPercent = (GrayMax - Histogram.MinPixelIntensity) / pixelIntensityRange;
                if (double.IsNaN(highPercent) || highPercent < 0 || highPercent > 1)
                {
                    highPercent = 1;
                }

                var highIndex = Convert.ToUInt16(highPercent * (Histogram.NumBins - 1));
                long lowValues = 0;
                long highValues = 0;
                long overValues = 0;
                for (var i = 0; i < histogram.NumBins; i++)
                {
                    if (i < lowIndex)
                    {
                        lowValues += Histogram.Bins[i];
                    }
                    else if (i <= highIndex)
                    {
                        highValues += Histogram.Bins[i];
                    }
                    else
                    {
                        overValues += Histogram.Bins[i];
                    }
                }

                LowHistogramPercentage = new Percentage((double) lowValues / totalPixels * 100);
                MidHistogramPercentage = new Percentage((double) highValues / totalPixels * 100);
                HighHistogramPercentage = new Percentage((double) overValues / totalPixels * 100);
            }
        }

        /// <summary>
        /// The histogram is stored even when it is null or empty; the ranges and thresholds change
        /// only for a histogram with values.
        /// </summary>
        public void UpdateHistogram(IHistogram histogram)
        {
            Histogram = histogram;
            if (histogram != null && histogram.NumValues > 0)
            {
                RangeMin = histogram.MinPixelIntensity;
                RangeMax = histogram.MaxPixelIntensity;
                // A nonzero lower threshold is kept across histogram loads, while the upper one is
                // always reset. The exact comparison means only an unset or explicitly zero lower
                // threshold is replaced.
                if (GrayMin == 0)
                {
                    GrayMin = histogram.GetPixelMin(0);
                }

                GrayMax = histogram.GetPixelMax(0);
            }
        }

        /// <summary>
        /// GrayMin is set before GrayMax so that the upper setter's clamp compares against the new
        /// lower value. Both branches read the current histogram field.
        /// </summary>
        public void AutoStretch()
        {
            if (histogramSettings != null)
            {
                GrayMin          = histogram.GetPixelMin(histogramSettings.BlackTailPercent);
                GrayMax = histogram.GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent);
            }
            else
            {
                GrayMin          = histogram.GetPixelMin(0);
                GrayMax = histogram.GetPixelMax(0);
            }
            
        }
    }
}
