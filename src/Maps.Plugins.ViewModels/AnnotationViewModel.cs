/*
 * Backs the editor for the selected annotation layer: it exposes the layer's name, notes, origin,
 * size, shape, fill opacity and color for binding and writes edits back to the layer. It owns an
 * AnnotationMicroscopeDataViewModel, built from the selection service's current layer at
 * construction and given each later layer through CurrentLayer. Notifications flow both ways:
 * setters raise their own names, and currentLayer_PropertyChanged turns layer events into the
 * view-model names that depend on them. A layer that is not an annotation layer may still be
 * current; annotation-only properties then fall back to null or fixed defaults.
 */
namespace Maps.Plugins.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using Maps.Common.Extensions;
    using Maps.Common.Various;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;
    using Maps.Plugins.Interfaces.Services;
    using Types = Rendario.Types;
    using DialogService = Maps.Plugins.Interfaces.Services.DialogService;

    public class AnnotationViewModel : ViewModelBase
    {
        private readonly ISelectionService selectionService;
        private readonly DialogService.IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly IMicroscopeManager activeMicroscopeManager;
        private readonly ILicenseService licenseService;

        /// <summary>
        /// Starts null, and the CurrentLayer setter ignores null, so once set it can be replaced
        /// but not cleared.
        /// </summary>
        private ILayer currentLayer;

        /// <summary>
        /// Cached copy of the layer's name, kept in step by the DisplayName setter and by layer
        /// DisplayName events.
        /// </summary>
        private string displayName;
        private string notes = string.Empty;

        /// <summary>
        /// The selection's current layer reaches MicroscopeData here, but currentLayer stays null
        /// until CurrentLayer is assigned, so this view model's own layer properties show defaults
        /// until then.
        /// </summary>
        public AnnotationViewModel(IServiceLocator serviceFactory, IMicroscopeManager microscopeManager)
        {
            this.dialogService = serviceFactory.GetService<DialogService.IDialogService>();
            this.dispatcherService = serviceFactory.GetService<IDispatcherService>();
            this.licenseService = serviceFactory.GetService<ILicenseService>();

            this.selectionService = serviceFactory.GetService<ISelectionService>();
            this.activeMicroscopeManager = microscopeManager;

            this.MicroscopeData = new AnnotationMicroscopeDataViewModel(this.selectionService.CurrentLayer as IAnnotationLayer, 
                this.activeMicroscopeManager,
                serviceFactory.GetService<ISystemLockService>(),
                serviceFactory.GetService<IMicroscopeFocus>());
            PickColorCommand = new MapsCommand(_ => this.PickColor(), "PickColorCommand");
        }

        public AnnotationMicroscopeDataViewModel MicroscopeData { get; set; }

        public string LayerHeader { get { return "Annotation"; } }

        ILicenseService LicenseService { get { return licenseService; } }

        /// <summary>
        /// Reads the MultipleImages license on every get; this class raises no change notification
        /// for it.
        /// </summary>
        public bool EditEnabled
        {
            get
            {
                return LicenseService.GetLicense(LicenseOptionName.MultipleImages).IsActivated;
            }
        }

        public ILayer CurrentLayer
        {
            get { return this.currentLayer; }
            set
            {
                // Null or an unchanged layer is ignored.
                if (value != this.currentLayer && value != null)
                {
                    if (this.currentLayer != null)
                    {
                        this.currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                    }

                    this.currentLayer = value;

                    if (this.currentLayer != null)
                    {
                        this.currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                    }

                    // A layer that is not an annotation layer reaches MicroscopeData as null.
                    this.MicroscopeData.AnnotationLayer = this.currentLayer as IAnnotationLayer;

                    // Going through the DisplayName setter writes the layer's own name back to it
                    // and fills the cache.
                    this.DisplayName = currentLayer.DisplayName;

                    this.OnPropertyChanged("CurrentLayer");
                    this.OnPropertyChanged("DisplayName");
                    this.OnPropertyChanged("Notes");
                    this.OnPropertyChanged("OriginX");
                    this.OnPropertyChanged("OriginY");
                    this.OnPropertyChanged("OriginR");
                    this.OnPropertyChanged("Width");
                    this.OnPropertyChanged("Height");
                    this.OnPropertyChanged("FillOpacity");
                    this.OnPropertyChanged("Color");
                    this.OnPropertyChanged("IsArea");
                    this.OnPropertyChanged("IsEllipse");
                }
            }
        }

        /// <summary>
        /// Null when there is no layer or the current layer is not an annotation layer.
        /// </summary>
        public IAnnotationLayer CurrentAnnotationLayer
        {
            get { return this.currentLayer as IAnnotationLayer; }
        }

        public string DisplayName
        {
            // Never returns null, so callers such as OnLostFocus can call string methods on it.
            get
            {
                if (this.displayName != null)
                {
                    return this.displayName;
                }
                return string.Empty;
            }
            set
            {
                // A null value, or no current layer, leaves both the layer and the cache
                // unchanged.
                if (value != null && this.currentLayer != null)
                {
                    this.currentLayer.DisplayName = value;
                    this.displayName = value;
                    this.OnPropertyChanged("DisplayName");
                }
            }
        }

        public string Notes
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    return this.CurrentAnnotationLayer.Notes;
                }

                return null;
            }

            // Notes is raised even when there is no annotation layer to store the value.
            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    this.CurrentAnnotationLayer.Notes = value;
                }
                this.OnPropertyChanged("Notes");
            }
        }

        public Types.Length OriginX
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    // Reads X with .Value, so an annotation layer must have an X origin.
                    return BaseTypesConversions.ToRendarioType(this.CurrentAnnotationLayer.Origin.X.Value);
                }

                return null;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    // Origin is replaced as a whole, so a new Position is built with only X
                    // changed and Y, Z, R, AT and BT copied in constructor order.
                    Rendario.Applications.Perseus.Base.Types.Position position = new Rendario.Applications.Perseus.Base.Types.Position(
                        RendarioTypesConversions.ToBaseType(value),
                        this.CurrentAnnotationLayer.Origin.Y, this.CurrentAnnotationLayer.Origin.Z, this.CurrentAnnotationLayer.Origin.R, this.CurrentAnnotationLayer.Origin.AT, this.CurrentAnnotationLayer.Origin.BT);
                    this.CurrentAnnotationLayer.Origin = position;
                    this.OnPropertyChanged("OriginX");
                }
            }
        }

        public Types.Length OriginY
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    // Reads Y with .Value, so an annotation layer must have a Y origin.
                    return BaseTypesConversions.ToRendarioType(this.CurrentAnnotationLayer.Origin.Y.Value);
                }

                return null;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    Rendario.Applications.Perseus.Base.Types.Position position = new Rendario.Applications.Perseus.Base.Types.Position(this.CurrentAnnotationLayer.Origin.X,
                        RendarioTypesConversions.ToBaseType(value), this.CurrentAnnotationLayer.Origin.Z, 
                        this.CurrentAnnotationLayer.Origin.R, this.CurrentAnnotationLayer.Origin.AT, this.CurrentAnnotationLayer.Origin.BT);
                    this.CurrentAnnotationLayer.Origin = position;
                    this.OnPropertyChanged("OriginY");
                }
            }
        }

        /// <summary>
        /// Returns Angle.Empty, not null, when there is no annotation layer or no stored R.
        /// </summary>
        public Types.Angle OriginR
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    if (this.CurrentAnnotationLayer.Origin.R.HasValue)
                    {
                        return BaseTypesConversions.ToRendarioType(this.CurrentAnnotationLayer.Origin.R.Value);
                    }
                }

                return Types.Angle.Empty;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    // Rebuilds the whole Position with only R replaced.
                    Rendario.Applications.Perseus.Base.Types.Position position = new Rendario.Applications.Perseus.Base.Types.Position(
                        this.CurrentAnnotationLayer.Origin.X, this.CurrentAnnotationLayer.Origin.Y, this.CurrentAnnotationLayer.Origin.Z,
                        RendarioTypesConversions.ToBaseType(value), this.CurrentAnnotationLayer.Origin.AT, this.CurrentAnnotationLayer.Origin.BT);
                    this.CurrentAnnotationLayer.Origin = position;
                    this.OnPropertyChanged("OriginR");
                }
            }
        }

        public Types.Length Width
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    return BaseTypesConversions.ToRendarioType(this.CurrentAnnotationLayer.Width);
                }

                return null;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    // IsArea is raised as well, so bindings re-read the layer's IsArea after a
                    // size edit.
                    this.CurrentAnnotationLayer.Width = RendarioTypesConversions.ToBaseType(value);
                    this.OnPropertyChanged("Width");
                    this.OnPropertyChanged("IsArea");
                }
            }
        }

        public Types.Length Height
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    return BaseTypesConversions.ToRendarioType(this.CurrentAnnotationLayer.Height);
                }

                return null;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    this.CurrentAnnotationLayer.Height = RendarioTypesConversions.ToBaseType(value);
                    this.OnPropertyChanged("Height");
                    this.OnPropertyChanged("IsArea");
                }
            }
        }

        /// <summary>
        /// True when there is no annotation layer; IsEllipse uses the same default.
        /// </summary>
        public bool IsArea { get { return this.CurrentAnnotationLayer == null || this.CurrentAnnotationLayer.IsArea; } }

        public bool IsEllipse
        {
            get { return this.CurrentAnnotationLayer == null || this.CurrentAnnotationLayer.IsEllipse; }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    this.CurrentAnnotationLayer.IsEllipse = value;
                    this.OnPropertyChanged("IsEllipse");
                }
            }
        }

        public double FillOpacity
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    return this.CurrentAnnotationLayer.FillOpacity;
                }

                // Fully opaque is reported when there is no annotation layer.
                return 1.0;
            }

            set
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    this.CurrentAnnotationLayer.FillOpacity = value;
                    this.OnPropertyChanged("FillOpacity");
                }
            }
        }

        /// <summary>
        /// A new brush is created on each read; Transparent when there is no annotation layer. Only
        /// PickColor and forwarded layer events raise Color.
        /// </summary>
        public System.Windows.Media.SolidColorBrush Color
        {
            get
            {
                if (this.CurrentAnnotationLayer != null)
                {
                    return new System.Windows.Media.SolidColorBrush(ColorUtilities.ToMediaColor(this.CurrentAnnotationLayer.Color));
                }

                return System.Windows.Media.Brushes.Transparent;
            }
        }

        public ICommand PickColorCommand { get; }

        private void PickColor()
        {
            // The picker starts from the current color, which is Transparent without an annotation
            // layer.
            var result = this.dialogService.PromptForColor(this.Color.Color);
            // The layer changes only when an annotation layer exists and the dialog returned Ok.
            if (this.CurrentAnnotationLayer != null && result.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                this.CurrentAnnotationLayer.Color = ColorUtilities.ToDrawingColor(result.Color);
                this.OnPropertyChanged("Color");
            }
        }

        public void OnLostFocus()
        {
            // Trimming goes through the setter, so it also updates the layer, and does nothing
            // when there is no current layer.
            this.DisplayName = this.DisplayName.Trim();
        }

        protected virtual void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Origin and Size are layer names that map onto several view-model properties; every
            // other name is forwarded unchanged and so must match a property name here.
            if (e.PropertyName == "Origin")
            {
                this.OnPropertyChanged("OriginX");
                this.OnPropertyChanged("OriginY");
                this.OnPropertyChanged("OriginR");
            }
            else if (e.PropertyName == "Size")
            {
                this.OnPropertyChanged("Width");
                this.OnPropertyChanged("Height");
            }
            else
            {
                if (e.PropertyName == "DisplayName")
                {
                    // The cache is refreshed before the name is raised so the DisplayName getter
                    // returns the new value.
                    this.displayName = this.currentLayer.DisplayName;
                }
                this.OnPropertyChanged(e.PropertyName);
            }
        }

        protected override void OnDispose(bool disposing)
        {
            // Only the current layer is still subscribed; the CurrentLayer setter detached from
            // earlier ones.
            if (disposing && this.CurrentLayer != null)
            {
                this.CurrentLayer.PropertyChanged -= currentLayer_PropertyChanged;
            }

            base.OnDispose(disposing);
        }
    }
}
