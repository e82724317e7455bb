/*
 * Shows one image from a list with a threshold overlay and a histogram whose GrayMin sets the
 * cut-off. Picking an image loads it, keeps an untouched copy of its pixels, builds a transparent
 * mask of the same size, paints the mask and passes the image's histogram on. The constructor
 * wires the histogram's GrayMinChanged event to repaint the mask, so moving the cut-off only
 * rewrites the overlay and never touches the shown image. The mask and the copy are read and
 * written together, so both must exist before any repaint.
 */
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.Plugins.ViewModels
{
    public class AdjustableSingleImageViewModel : ViewModelBase, IViewModel
    {
        /// <summary>
        /// Resolved through the service locator on every access rather than stored in a field.
        /// </summary>
        private IHistogramService histogramService
        {
            get
            {
                return MapsServices.GetService<IHistogramService>();
            }
        }
        /// <summary>
        /// Copy of the loaded pixels that the threshold is measured against, filled only by the
        /// CurrentImage setter.
        /// </summary>
        private WriteableBitmap originalImage;
        private WriteableBitmap currentImage;
        private WriteableBitmap thresholdMask;

        private bool imageHistogramVisible;
        private bool thresholdHistogramVisible;
        private AdjustableSingleImage selectedImage;
        private ObservableCollection<AdjustableSingleImage> images;

        #region Displayed Elements
        /// <summary>
        /// Lo que se va a mostrar más tarde modificado.
        /// </summary>
        public WriteableBitmap CurrentImage
        {
            get
            {
                return currentImage;
            }

            set
            {
                currentImage = value;
                // Any assignment also replaces the reference copy, so the value must not be null.
                originalImage = value.Clone();
                OnPropertyChanged("CurrentImage");
            }
        }

        /// <summary>
        /// Lo que se muestra siempre: la imagen con el threshold.
        /// </summary>
        public WriteableBitmap ThresholdMask
        {
            get
            {
                return thresholdMask;
            }

            set
            {
                thresholdMask = value;
                OnPropertyChanged("ThresholdMask");
            }
        }
        #endregion

        #region Visibility switches
        /// <summary>
        /// Si se quiere mostrar en la derecha el histograma de la imagen como tal
        /// </summary>
        public bool ImageHistogramVisible
        {
            get
            {
                return imageHistogramVisible;
            }
            set
            {
                imageHistogramVisible = value;
                OnPropertyChanged("ImageHistogramVisible");
            }
        }

        /// <summary>
        /// Si se quiere mostrar a la derecha el Threshold
        /// </summary>
        public bool ThresholdHistogramVisible
        {
            get
            {
                return thresholdHistogramVisible;
            }
            set
            {
                thresholdHistogramVisible = value;
                OnPropertyChanged("ThresholdHistogramVisible");
            }
        }
        #endregion

        public HistogramViewModel ThresholdHistogramViewModel { get; }

        #region Constructor
        public AdjustableSingleImageViewModel()
        {
            ImageHistogramVisible = true;
            ThresholdHistogramVisible = true;

            ThresholdHistogramViewModel = new HistogramViewModel();
            ThresholdHistogramViewModel.GrayMinChanged += (sender, args) => { AdjustThresholdImage(); };
            ThresholdHistogramViewModel.MiddleHistogramPercentageVisible = false;
        }
        #endregion

        #region Images
        /// <summary>
        /// The list must hold at least one item, since First throws on an empty sequence.
        /// </summary>
        public void UpdateImages(List<AdjustableSingleImage> imgs)
        {
            Images = new ObservableCollection<AdjustableSingleImage>(imgs);
            SelectedImage = Images.First();
        }

        /// <summary>
        /// Imagen seleccionada actualmente.
        /// </summary>
        public AdjustableSingleImage SelectedImage
        {
            get
            {
                return selectedImage;
            }
            set
            {
                // A null selection is ignored, so the current image and mask stay as they are.
                if (value != null)
                {
                    selectedImage = value;
                    UpdateImage(new BitmapImage(new Uri(value.Image)));
                    OnPropertyChanged("SelectedImage");
                }
            }
        }

        public ObservableCollection<AdjustableSingleImage> Images
        {
            get
            {
                return images;
            }
            set
            {
                images = value;
                OnPropertyChanged("Images");
            }
        }
        #endregion

        public void UpdateImage(BitmapSource newImage)
        {
            // This goes first so originalImage exists before AdjustThresholdImage reads it below.
            CurrentImage = new WriteableBitmap(newImage);
            var format = PixelFormats.Bgra32;
            int width = newImage.PixelWidth;
            int height = newImage.PixelHeight;
            // Bytes per row, rounded up to whole bytes; for example a width of 3 at 32 bits gives
            // (96 + 7) / 8 = 12.
            int stride = (width * format.BitsPerPixel + 7) / 8;
            var pixelBytes = new byte[stride * height];
            //fill with zeros, the wpf zeros = transparent
            var blankBmp = BitmapSource.Create(width, height, 96, 96, format, null, pixelBytes, stride);

            // The mask has the loaded image's size, so both bitmaps are walked with the same width
            // and height.
            ThresholdMask = new WriteableBitmap(blankBmp);
            AdjustThresholdImage();
            UpdateHistograms(histogramService.CreateHistogram(newImage));
        }

        /// <summary>
        /// A pixel whose first byte in the reference copy is below GrayMin becomes opaque dark red
        /// in the mask, and any other pixel becomes fully transparent. For example, with GrayMin
        /// 100 a byte of 80 is painted and a byte of 150 is hidden. It does nothing until a mask
        /// exists, which covers GrayMin changes that come before any image is loaded.
        /// </summary>
        private unsafe void AdjustThresholdImage()
        {
            if (ThresholdMask != null)
            {
                int w = ThresholdMask.PixelWidth;
                int h = ThresholdMask.PixelHeight;
                var tStride = ThresholdMask.BackBufferStride;
                var oStride = originalImage.BackBufferStride;
                int channels = (ThresholdMask.Format.BitsPerPixel + 7) / 8;
                // The reference copy may use a different pixel format from the Bgra32 mask, so
                // each pointer advances by its own bytes per pixel.
                int originalChannels = (originalImage.Format.BitsPerPixel + 7) / 8;
                double grayMin = ThresholdHistogramViewModel.GrayMin;

                ThresholdMask.Lock();
                originalImage.Lock();
                byte* maskPtr = (byte*)ThresholdMask.BackBuffer.ToPointer();
                byte* originalPtr = (byte*)originalImage.BackBuffer.ToPointer();
                for (int y = 0; y < h; y++)
                {
                    // Rows start at stride offsets because a stride can be wider than width times
                    // bytes per pixel.
                    byte* maskBuffer = maskPtr + tStride * y;
                    byte* originalBuffer = originalPtr + oStride * y;
                    for (int x = 0; x < w; x++)
                    {
                        byte r = *originalBuffer;
                        if (r < grayMin)
                        {
                            *maskBuffer = 0; //Blue
                            maskBuffer[1] = 0; //Green
                            maskBuffer[2] = 127; //Red
                            maskBuffer[3] = 255; //Alpha
                        }
                        else
                        {
                            maskBuffer[3] = 0; //Alpha
                        }
                        maskBuffer += channels;
                        originalBuffer += originalChannels;
                    }
                }

                // Marking the whole mask dirty while it is still locked makes WPF redraw the new
                // pixels on Unlock.
                ThresholdMask.AddDirtyRect(new Int32Rect(0, 0, ThresholdMask.PixelWidth, ThresholdMask.PixelHeight));
                originalImage.Unlock();
                ThresholdMask.Unlock();
            }
        }
        private void UpdateHistograms(IHistogram histogram)
        {
            // The histogram view model is only updated when it has no histogram yet or the new one
            // is not Equal to it.
            if (ThresholdHistogramViewModel.Histogram == null || (ThresholdHistogramViewModel.Histogram != null && !ThresholdHistogramViewModel.Histogram.Equals(histogram)))
            {
                ThresholdHistogramViewModel.UpdateHistogram(histogram);
            }
        }
    }
}
