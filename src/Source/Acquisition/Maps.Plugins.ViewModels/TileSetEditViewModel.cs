/*
 * Lets a user edit a tile layer's acquisition grid: rows, columns, tile and total field width,
 * overlap, origin and scan rotation. It keeps the layer, a TileSetLockFieldsViewModel child and
 * the microscope in step. Edits made in the child arrive through its PropertySet event and become
 * layer changes. Those changes run one at a time on a BackgroundWorker while a progress dialog is
 * shown. Changes reported by the layer come back through PropertyChanged, are pushed into the
 * child and re-raised as notifications. Many paths call Debounce, which restarts a one-shot timer;
 * UpdateState then recomputes editability, tile counts and an asynchronous disk-space estimate.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.TilingMath;
using Maps.Licensing.Interfaces;
using Maps.LoggingService;
using Maps.Plugins.Data.Helpers.Tile;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.ViewModels.Validation;
using Maps.Plugins.ViewModels.Validation.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using Percentage = Rendario.Types.Percentage;
using LinearUnit = Rendario.Types.LinearUnit;
using AngleUnit = Rendario.Types.AngleUnit;
using Point = System.Drawing.Point;

namespace Maps.Plugins.ViewModels
{
    /// <summary>
    /// TileSetEditViewModel
    /// </summary>
    public class TileSetEditViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// Services taken from the locator in the constructor; microscopeManager is passed in and
        /// may be null, which IsConnected allows for. licenseService is resolved lazily by
        /// LicenseService.
        /// </summary>
        private readonly IServiceLocator serviceFactory;
        private readonly IMicroscopeManager microscopeManager;
        private readonly ILayersManagerService layersManager;
        private readonly ILayerLockService layerLockService;
        private readonly IDialogService dialogService;
        protected readonly IEventAggregator eventAggregator;
        private readonly ISystemLockService systemLockService;
        protected readonly IViewLookupService viewLookupService;
        private readonly ILayoutService layoutService;

        /// <summary>
        /// Backing fields for the layer being edited and its limits. Their property setters move
        /// PropertyChanged subscriptions from the old instance to the new one, and OnDispose
        /// detaches whatever is still attached.
        /// </summary>
        private ITileLayer currentTileLayer;
        private ITileLayerLimits currentTileLayerLimits;

        /// <summary>
        /// Latest finished disk-space estimate; UpdateDiskSpaceNeeded replaces it, and it starts
        /// with all three figures at 0.
        /// </summary>
        private DiskSpaceInfo diskSpaceNeeded = new DiskSpaceInfo(0, 0, 0);
        /// <summary>
        /// Token for the estimate in flight; CancelDiskEstimation cancels and replaces it under
        /// cancelLock, so starting a new estimate cancels the one before.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private object cancelLock = new object();
        /// <summary>
        /// Styling used by ShowWDInterpolation: labels are drawn in a 10 point generic serif font,
        /// and focus ellipses are 10 by 10 in screen units.
        /// </summary>
        private const float fontSize = 10;
        private const int FocusMarkerSize = 10;
        private readonly FontFamily fontFamily = FontFamily.GenericSerif;

        /// <summary>
        /// Marker and label for each of up to three focus points; null means that point is not
        /// currently drawn. ShowWDInterpolation creates them on demand and HideWDInterpolation
        /// destroys them.
        /// </summary>
        private IEllipseViewerObject ellipse_Focus1 = null;
        private ILabelViewerObject label_Focus1 = null;

        private IEllipseViewerObject ellipse_Focus2 = null;
        private ILabelViewerObject label_Focus2 = null;

        private IEllipseViewerObject ellipse_Focus3 = null;
        private ILabelViewerObject label_Focus3 = null;

        public TileSetEditViewModel(
            IServiceLocator serviceFactory,
            IMicroscopeManager microscopeManager,
            ITileLayer tileLayer,
            ITileLayerLimits tileLayerLimits)
        {
            // Default focus marker colours; the setters are protected, and ShowWDInterpolation
            // reads them on every call, so a change applies from the next redraw.
            FocusMarkerPen = Pens.White;
            FocusLabelBrush = System.Drawing.Brushes.White;

            this.serviceFactory = serviceFactory;

            // layerLockService must be assigned before CurrentTileLayer is set below, because that
            // setter indexes the lock service by the layer's Guid.
            this.microscopeManager = microscopeManager;
            layersManager = serviceFactory.GetService<ILayersManagerService>();
            layerLockService = serviceFactory.GetService<ILayerLockService>();

            dialogService = serviceFactory.GetService<IDialogService>();

            eventAggregator = serviceFactory.GetService<IEventAggregator>();

            systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.viewLookupService = serviceFactory.GetService<IViewLookupService>();

            // Assigning through the property subscribes to the layer's PropertyChanged and
            // lock-changed events and seeds the cached overlap values.
            CurrentTileLayer = tileLayer;

            CurrentTileLayerLimits = tileLayerLimits;

            this.layoutService = serviceFactory.GetService<ILayoutService>();
            // The dispatcher is used by ApplyMaskCompleted to dispose the progress dialog on the
            // dispatcher's thread.
            this.dispatcher = serviceFactory.GetService<IDispatcherService>();

            // Reads the layer directly, so the constructor requires a non-null tileLayer.
            overlapHorizontal = currentTileLayer.HorizontalOverlap.ToRendarioType();
            overlapVertical = currentTileLayer.VerticalOverlap.ToRendarioType();

            // Makes sure at least one of the three lock modes is on: if none is set on the shared
            // layout service, tiles XY becomes the locked quantity. The flag is written to the
            // service directly, so the mutual exclusion in the TilesXYLocked property setter does
            // not run here.
            if (!layoutService.TileHFWLocked && !layoutService.TilesXYLocked && !layoutService.TotalHFWLocked)
            {
                layoutService.TilesXYLocked = true;
            }
            // The child holds the Rows, Columns, TileHfw and TotalHfw values being edited; its
            // events are handled by TileSetLockFieldsVm_PropertySet and
            // TileSetLockFieldsVm_ErrorsChanged.
            TileSetLockFieldsVm = new TileSetLockFieldsViewModel(CurrentTileLayer, CurrentTileLayerLimits, layoutService);
            SubscribeToTileSetLockFieldsVmEvents();

            // Both commands hand their work to the thread pool. Their can-execute predicates are
            // re-evaluated when UpdateState calls RaiseCanExecuteChanged.
            FromMicroscopeCommand = new MapsCommand(param =>
            {
                GetValuesFromMicroscope();
            }, IsFromMicroscopeCommandEnabled, nameof(FromMicroscopeCommand), false);

            ToMicroscopeCommand = new MapsCommand(
                param =>
                {
                    SetValuesToMicroscope();
                }, IsToMicroscopeCommandEnabled, nameof(ToMicroscopeCommand), false);

            // Without limits no rules from CreateValidationRules are registered, since all of them
            // compare against limit values.
            if (tileLayerLimits != null)
            {
                CreateValidationRules();
            }

            // One-shot 200 ms timer (AutoReset is false). Each Debounce restarts it, so
            // UpdateState runs once, 200 ms after the last call in a burst of changes, on the
            // timer's thread.
            debounceTimer = new Timer(200) { AutoReset = false };
            debounceTimer.Elapsed += DebounceTimer_Elapsed;
        }

        /// <summary>
        /// Each rule pairs a message factory with a validity predicate. The predicates treat a null
        /// value or a missing bound as valid, so only a value that is present and out of range is
        /// flagged. The names listed for the origin rules have the same "CurrentTileLayerLimits.X"
        /// form that CurrentTileLayerLimits_PropertyChanged raises.
        /// </summary>
        private void CreateValidationRules()
        {
            Rules.Add("PixelSize",
            () =>
            {
                // The null-forgiving operators hold because the message is only needed when the
                // predicate fails, and that requires both bounds to be non-null.
                return $"PixelSize must be between {PixelSizeMin!.ToString("0.####")} and {PixelSizeMax!.ToString("0.####")}";
            },
            () =>
            {
                // Example: TileHfwMin 100 µm and TileHfwMax 2 mm over 2000 px give bounds of 50 nm
                // and 1 µm, so a pixel size of 0.5 µm passes.
                return PixelSize == null || PixelSizeMax == null || PixelSizeMin == null || (PixelSize >= PixelSizeMin && PixelSize <= PixelSizeMax);
            }, false);

            Rules.Add("OverlapHorizontal",
                () =>
                {
                    // The error text and the validity both come from TileOverlap.Create on the
                    // cached percentage, so message and result cannot disagree.
                    return TileOverlap.Create(OverlapHorizontal, currentTileLayerLimits).Error;
                },
                () =>
                {

                    return TileOverlap.Create(OverlapHorizontal, currentTileLayerLimits).IsSuccess;
                },
                false);

            Rules.Add("OverlapVertical",
                () =>
                {
                    return TileOverlap.Create(OverlapVertical, currentTileLayerLimits).Error;
                },
                () =>
                {
                    return TileOverlap.Create(OverlapVertical, currentTileLayerLimits).IsSuccess;
                }, false);

            // The pixel-field rules check the same percentages as the percentage rules, so both
            // inputs show the same error for one overlap.
            Rules.Add("OverlapHorizontalPixels",
                () =>
                {
                    return TileOverlap.Create(OverlapHorizontal, currentTileLayerLimits).Error;
                },
                () =>
                {

                    return TileOverlap.Create(OverlapHorizontal, currentTileLayerLimits).IsSuccess;
                },
                false);

            Rules.Add("OverlapVerticalPixels",
                () =>
                {
                    return TileOverlap.Create(OverlapVertical, currentTileLayerLimits).Error;
                },
                () =>
                {
                    return TileOverlap.Create(OverlapVertical, currentTileLayerLimits).IsSuccess;
                }, false);

            Rules.Add("OriginR",
                new[] { nameof(CurrentTileLayerLimits), $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginRMin)}", $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginRMax)}" },
                () =>
                {
                    return $"Origin value must be between {CurrentTileLayerLimits.OriginRMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.OriginRMax.ToRendarioType().ToString("0.####")}";
                },
                () =>
                {
                    // Bounds are converted from the limits on every check, so a change to the
                    // limits is picked up when the rule is next evaluated.
                    return OriginR == null || CurrentTileLayerLimits == null || (OriginR >= CurrentTileLayerLimits.OriginRMin.ToRendarioType() && OriginR <= CurrentTileLayerLimits.OriginRMax.ToRendarioType());
                }, false);

            Rules.Add("OriginTilt",
                new[] { nameof(CurrentTileLayerLimits), $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginTiltMin)}", $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginTiltMax)}" },
                () =>
                {
                    return $"Origin value must be between {CurrentTileLayerLimits.OriginTiltMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.OriginTiltMax.ToRendarioType().ToString("0.####")}";
                },
                () =>
                {
                    return OriginTilt == null || CurrentTileLayerLimits == null || (OriginTilt >= CurrentTileLayerLimits.OriginTiltMin.ToRendarioType() && OriginTilt <= CurrentTileLayerLimits.OriginTiltMax.ToRendarioType());
                }, false);

            Rules.Add("OriginZ",
                new[] { nameof(CurrentTileLayerLimits), $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginZMin)}", $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginZMax)}" },
                () =>
                {
                    return $"Origin value must be between {CurrentTileLayerLimits.OriginZMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.OriginZMax.ToRendarioType().ToString("0.####")}";
                },
                () =>
                {
                    return OriginZ == null || CurrentTileLayerLimits == null || (OriginZ >= CurrentTileLayerLimits.OriginZMin.ToRendarioType() && OriginZ <= CurrentTileLayerLimits.OriginZMax.ToRendarioType());
                }, false);

            // X and Y share the same OriginMin/OriginMax pair of limits.
            Rules.Add("OriginX",
                new[] { nameof(CurrentTileLayerLimits), $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginMin)}", $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginMax)}" },
                () =>
                {
                    return $"Origin value must be between {CurrentTileLayerLimits.OriginMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.OriginMax.ToRendarioType().ToString("0.####")}";
                },
                () =>
                {
                    return OriginX == null || CurrentTileLayerLimits == null || (OriginX >= CurrentTileLayerLimits.OriginMin.ToRendarioType() && OriginX <= CurrentTileLayerLimits.OriginMax.ToRendarioType());
                }, false);

            Rules.Add("OriginY",
                new[] { nameof(CurrentTileLayerLimits), $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginMin)}", $"{nameof(CurrentTileLayerLimits)}.{nameof(CurrentTileLayerLimits.OriginMax)}" },
                () =>
                {
                    return $"Origin value must be between {CurrentTileLayerLimits.OriginMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.OriginMax.ToRendarioType().ToString("0.####")}";
                },
                () =>
                {
                    return OriginY == null || CurrentTileLayerLimits == null || (OriginY >= CurrentTileLayerLimits.OriginMin.ToRendarioType() && OriginY <= CurrentTileLayerLimits.OriginMax.ToRendarioType());
                }, false);

        }

        /// <summary>
        /// Republishes the child's validation errors, tagged with the layer's Guid; nothing is
        /// published while no layer is set.
        /// </summary>
        private void UpdateErrors()
        {
            if (currentTileLayer != null)
            {
                eventAggregator.PublishOnCurrentThread(new ValidationUpdated(currentTileLayer.Guid, TileSetLockFieldsVm.GetAllErrors()));
            }
        }

        /// <summary>
        /// Resolved on first use and then reused.
        /// </summary>
        protected ILicenseService LicenseService
        {
            get
            {
                if (licenseService is null)
                {
                    licenseService = serviceFactory.GetService<ILicenseService>();
                }
                return licenseService;
            }
        }

        ILicenseService licenseService;
        /// <summary>
        /// False when no microscope manager was supplied.
        /// </summary>
        protected bool IsConnected
        {
            get { return microscopeManager != null && microscopeManager.IsConnected; }
        }

        /// <summary>
        /// Gets the current tile layer that is selected
        /// </summary>
        public ITileLayer CurrentTileLayer
        {
            get { return currentTileLayer; }
            // Unhooks the old layer before storing the new one, so handlers never stay attached to
            // a layer that is no longer edited.
            private set
            {
                if (currentTileLayer != value)
                {
                    if (currentTileLayer != null)
                    {
                        currentTileLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
                        layerLockService[currentTileLayer.Guid].IsLockedChanged -= layerLockService_IsLockedChanged;
                    }

                    currentTileLayer = value;

                    if (currentTileLayer != null)
                    {
                        currentTileLayer.PropertyChanged += CurrentTileLayer_PropertyChanged;
                        layerLockService[currentTileLayer.Guid].IsLockedChanged += layerLockService_IsLockedChanged;
                        // The overlap setters compare against these cached values, so they are
                        // reseeded for each new layer.
                        overlapHorizontal = currentTileLayer.HorizontalOverlap.ToRendarioType();
                        overlapVertical = currentTileLayer.VerticalOverlap.ToRendarioType();
                    }

                    OnPropertyChanged(nameof(CurrentTileLayer));
                }
            }
        }

        /// <summary>
        /// Editability depends on the lock state, so a lock change schedules UpdateState.
        /// </summary>
        private void layerLockService_IsLockedChanged(object sender, LockChangedEventArgs lockChangedEventArgs)
        {
            Debounce();
        }

        protected ITileLayerLimits CurrentTileLayerLimits
        {
            get { return currentTileLayerLimits; }
            set
            {
                if (currentTileLayerLimits != value)
                {
                    if (currentTileLayerLimits != null)
                    {
                        currentTileLayerLimits.PropertyChanged -= CurrentTileLayerLimits_PropertyChanged;
                    }

                    currentTileLayerLimits = value;
                    OnPropertyChanged(nameof(CurrentTileLayerLimits));

                    if (currentTileLayerLimits != null)
                    {
                        currentTileLayerLimits.PropertyChanged += CurrentTileLayerLimits_PropertyChanged;
                    }
                }
            }
        }

        private void CurrentTileLayerLimits_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Nested changes are re-raised under a dotted name, for example
            // "CurrentTileLayerLimits.OriginRMin".
            OnPropertyChanged($"{nameof(CurrentTileLayerLimits)}.{e.PropertyName}");
        }

        private void CurrentTileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnCurrentTileLayerPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Called when a property of the current tile layer changed
        /// </summary>
        /// <param name="propertyName">The property that changed</param>
        protected virtual void OnCurrentTileLayerPropertyChanged(string propertyName)
        {
            // Only the first matching branch runs. Changes that affect editability or tile counts
            // call Debounce, and changes to grid geometry also raise PixelSize because it is
            // derived from tile width.
            if (propertyName.Equals(nameof(ITileLayer.HasAcquiredTiles)) ||
                propertyName.Equals(nameof(ITileLayer.ScanResolution)) ||
                propertyName.Equals(nameof(ITileLayer.PixelFormat)))
            {
                Debounce();
                OnPropertyChanged(propertyName);
                OnPropertyChanged(nameof(PixelSize));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.Rows)) && Rows != TileSetLockFieldsVm.Rows)
            {
                Debounce();

                TileSetLockFieldsVm.Rows = Rows;

                OnPropertyChanged(propertyName);
                OnPropertyChanged(nameof(PixelSize));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.Columns)) && Columns != TileSetLockFieldsVm.Columns)
            {
                Debounce();
                TileSetLockFieldsVm.Columns = Columns;

                OnPropertyChanged(propertyName);
                OnPropertyChanged(nameof(PixelSize));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.TileHfw)))
            {
                Debounce();

                // Tile width is pushed to the child on every change, with no comparison.
                TileSetLockFieldsVm.TileHfw = TileHfw;

                OnPropertyChanged(propertyName);
                OnPropertyChanged(nameof(PixelSize));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.TotalHfw)))
            {
                // SetColumns sets suspendTotalHfwUpdates while it changes the tile width ahead of
                // the resize. TotalHfw reports raised during that step are dropped, so the child's
                // total is not overwritten with an in-between value.
                if (!suspendTotalHfwUpdates)
                {
                    Debounce();

                    TileSetLockFieldsVm.TotalHfw = TotalHfw;

                    OnPropertyChanged(propertyName);
                    OnPropertyChanged(nameof(PixelSize));
                }
            }
            else if (propertyName.Equals(nameof(ITileLayer.Origin)))
            {
                OnPropertyChanged(nameof(OriginX));
                OnPropertyChanged(nameof(OriginY));
                OnPropertyChanged(propertyName);
            }
            else if (propertyName.Equals(nameof(ITileLayer.ScanRotation)))
            {
                OnPropertyChanged(nameof(ScanRotation));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.Tiles)) || propertyName.Equals(nameof(CurrentTileLayer.IsReadonly)))
            {
                Debounce();
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.HorizontalOverlap)))
            {
                // Refreshes the cache from the layer so a change made elsewhere replaces a
                // pending, possibly invalid, user entry.
                overlapHorizontal = currentTileLayer.HorizontalOverlap.ToRendarioType();
                OnPropertyChanged(nameof(OverlapHorizontal));
            }
            else if (propertyName.Equals(nameof(CurrentTileLayer.VerticalOverlap)))
            {
                overlapVertical = currentTileLayer.VerticalOverlap.ToRendarioType();
                OnPropertyChanged(nameof(OverlapVertical));
            }
            else if (propertyName == nameof(ITileLayer.ElapsedAcquisitionTime))
            {
                OnPropertyChanged(nameof(ElapsedAcquisitionTime));
            }
        }

        /// <summary>
        /// Gets the scan resolution of the tile layer
        /// </summary>
        public ScanResolution ScanResolution
        {
            // Built from the layer's tile pixel dimensions; it reads 0 × 0 while no layer is set.
            get
            {
                if (CurrentTileLayer != null)
                {
                    return new ScanResolution(CurrentTileLayer.TilePixelWidth, CurrentTileLayer.TilePixelHeight);
                }
                return new ScanResolution(0, 0);
            }
            set
            {
                if (CurrentTileLayer != null)
                {
                    CurrentTileLayer.SetScanResolution(value.Width, value.Height);
                    OnPropertyChanged(nameof(ScanResolution));
                    // Re-derives pixel size from the layer's tile width and the new pixel width;
                    // for example, 100 µm over 2000 px gives 50 nm. The PixelSize setter writes
                    // back to the child only when this differs from the value it computes from the
                    // child's TileHfw.
                    PixelSize = TileHfw / CurrentTileLayer.TilePixelWidth;
                }
            }
        }

        /// <summary>
        /// Depends only on the license; unlike UpdateState, it does not consider the microscope
        /// connection.
        /// </summary>
        public bool EditingEnabled
        {
            get
            {
                return LicenseService.GetLicense(
                        LicenseOptionName.OpticalTileAcquisition).IsActivated;
            }
        }

        bool canEditAcquisitionParameters;
        /// <summary>
        /// Gets a value indicating if the tile layer's values can be changed
        /// </summary>
        public bool CanEditAcquisitionParameters
        {
            get { return canEditAcquisitionParameters; }
            // The three CanEdit* properties combine this flag with the lock flags, so they are
            // re-raised together with it.
            private set
            {
                canEditAcquisitionParameters = value;
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditAcquisitionParameters));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTilesXY));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTileHFW));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTotalHFW));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if tiles XY is locked
        /// </summary>
        public bool TilesXYLocked
        {
            // Stored in the shared layout service. Setting any one of the three locks to true
            // clears the other two, so at most one is on through these setters. Setting a lock to
            // false leaves the others as they are.
            get
            {
                return layoutService.TilesXYLocked;
            }
            set
            {
                layoutService.TilesXYLocked = value;
                OnPropertyChanged(nameof(TileSetEditViewModel.TilesXYLocked));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTilesXY));

                if (value)
                {
                    // Clearing the other locks enters their setters with false, which does not
                    // cascade further.
                    TileHFWLocked = false;
                    TotalHFWLocked = false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating if the tiles xy can be changed
        /// </summary>
        public bool CanEditTilesXY
        {
            get
            {
                // The locked quantity is the one that stays fixed, so its field is read-only while
                // its lock is on.
                return !TilesXYLocked && CanEditAcquisitionParameters;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if tile HFW is locked
        /// </summary>
        public bool TileHFWLocked
        {
            get
            {
                return layoutService.TileHFWLocked;
            }
            set
            {
                layoutService.TileHFWLocked = value;
                OnPropertyChanged(nameof(TileSetEditViewModel.TileHFWLocked));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTileHFW));

                if (value)
                {
                    TilesXYLocked = false;
                    TotalHFWLocked = false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating if the tile hfw can be changed
        /// </summary>
        public bool CanEditTileHFW
        {
            get
            {
                return !TileHFWLocked && CanEditAcquisitionParameters;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if total hfw is locked
        /// </summary>
        public bool TotalHFWLocked
        {
            get
            {
                return layoutService.TotalHFWLocked;
            }
            set
            {
                layoutService.TotalHFWLocked = value;
                OnPropertyChanged(nameof(TileSetEditViewModel.TotalHFWLocked));
                OnPropertyChanged(nameof(TileSetEditViewModel.CanEditTotalHFW));

                if (value)
                {
                    TilesXYLocked = false;
                    TileHFWLocked = false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating if the total hfw can be changed
        /// </summary>
        public bool CanEditTotalHFW
        {
            get
            {
                return !TotalHFWLocked && CanEditAcquisitionParameters;
            }
        }

        bool isEditable = false;
        /// <summary>
        /// Gets a value indicating if the layer settings can be changed
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            private set
            {
                isEditable = value;
                OnPropertyChanged(nameof(TileSetEditViewModel.IsEditable));
            }
        }

        /// <summary>
        /// Gets or sets the display name of the tile layer
        /// </summary>
        public string DisplayName
        {
            // Reads through to the layer; the value is null while no layer is set.
            get
            {
                return CurrentTileLayer?.DisplayName;
            }
            set
            {
                // Null and unchanged names are ignored. The rename happens inside an exclusive
                // lock on the layer, requested with a 0.5 second wait and released when the using
                // block ends.
                if (CurrentTileLayer != null && value != null &&
                    !value.Equals(DisplayName))
                {
                    using (layerLockService[CurrentTileLayer.Guid].WaitForExclusiveLock(TimeSpan.FromSeconds(0.5)))
                    {
                        CurrentTileLayer.DisplayName = value;
                        OnPropertyChanged(nameof(DisplayName));
                    }
                }
            }
        }

        bool canEditDisplayName;
        /// <summary>
        /// Gets a value indicating if the tile layer display name can be changed
        /// </summary>
        public bool CanEditDisplayName
        {
            // Set by UpdateState through CanRenameTileLayer; it raises a notification only on
            // change.
            get { return canEditDisplayName; }
            set
            {
                if (canEditDisplayName != value)
                {
                    canEditDisplayName = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.CanEditDisplayName));
                }
            }
        }

        /// <summary>
        /// Gets the max Size of the hfw when calculated as pixel size
        /// </summary>
        public virtual Length PixelSizeMax
        {
            // Pixel size is tile width divided by pixel width, so the largest allowed tile width
            // gives the largest pixel size; the value is null if the layer or the limits are
            // missing.
            get
            {
                if (CurrentTileLayer != null && CurrentTileLayerLimits != null)
                {
                    // the larger the hfw is the larger the pixel size gets
                    return CurrentTileLayerLimits.TileHfwMax.ToRendarioType() / CurrentTileLayer.TilePixelWidth;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the minimum Size of the hfw when calculated as pixelsize
        /// </summary>
        public virtual Length PixelSizeMin
        {
            get
            {
                if (CurrentTileLayer != null && CurrentTileLayerLimits != null)
                {
                    // the smaller the hfw value is the smaller the pixel size gets
                    return CurrentTileLayerLimits.TileHfwMin.ToRendarioType() / CurrentTileLayer.TilePixelWidth;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the pixel size of hfw
        /// </summary>
        public Length PixelSize
        {
            // Uses the child's TileHfw, the value being edited, rather than the layer's. For
            // example, 100 µm over 2000 px reads as 50 nm.
            get
            {
                if (CurrentTileLayer != null && TileSetLockFieldsVm != null)
                {
                    return TileSetLockFieldsVm.TileHfw / CurrentTileLayer.TilePixelWidth;
                }
                return null;
            }
            set
            {
                Length oldPixelSize = PixelSize;

                // The null checks run in order, so Equals is reached only when both the layer and
                // the child exist.
                if (CurrentTileLayer != null &&
                    TileSetLockFieldsVm != null &&
                    value != null &&
                    !oldPixelSize.Equals(value))
                {
                    // Converts back to a tile width: 50 nm × 2000 px gives 100 µm. Writing it to
                    // the child lets the child apply its own lock rules.
                    TileSetLockFieldsVm.TileHfw = value * CurrentTileLayer.TilePixelWidth;
                    OnPropertyChanged(nameof(TileSetEditViewModel.PixelSize));
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapHorizontalPixels));
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapVerticalPixels));
                }
            }
        }

        /// <summary>
        /// Gets the number of Columns
        /// </summary>
        public uint Columns
        {
            // Without a layer the grid is reported as one column, and Rows likewise reports one
            // row.
            get
            {
                if (CurrentTileLayer != null)
                {
                    return CurrentTileLayer.Columns;
                }
                return 1;
            }
        }

        /// <summary>
        /// Set columns of tile layer
        /// </summary>
        public void SetColumns(uint newColumns, bool totalHfwLocked)
        {
            // Requires a current layer. An unchanged count returns at once; otherwise the work is
            // queued and runs later on the background worker.
            if (newColumns == CurrentTileLayer.Columns)
            {
                return;
            }

            UpdateTileLayerOnBackgroundWorker(() =>
            {
                // With total width locked, the total width and total height are both kept. The
                // tile width is recomputed for the new column count, and the row count is
                // recomputed so that tiles of the new height cover the old total height.
                if (totalHfwLocked)
                {
                    var totalHfw = StagePositioning.GetTotalSize(CurrentTileLayer.Columns, CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
                    Length tileHfw = StagePositioning.GetTileSize(newColumns, totalHfw, new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
                    // Tile height follows the pixel aspect ratio; for example, 100 µm wide at 2048
                    // × 1536 px gives 75 µm.
                    Length tileVfw = (CurrentTileLayer.TileHfw.ToRendarioType() * CurrentTileLayer.TilePixelHeight / CurrentTileLayer.TilePixelWidth);
                    Length newTileVfw = (tileHfw * CurrentTileLayer.TilePixelHeight / CurrentTileLayer.TilePixelWidth);
                    Length VFW = StagePositioning.GetTotalSize(CurrentTileLayer.Rows, tileVfw, new Percentage(CurrentTileLayer.VerticalOverlap * 100));
                    uint newTileCountVertical = StagePositioning.GetTileCount(newTileVfw, VFW, new Percentage(CurrentTileLayer.VerticalOverlap * 100));

                    try
                    {
                        // The flag covers only the tile-width write and is cleared before
                        // ResizeWithMask, so the total reported after the resize reaches the
                        // child. The finally block clears both flags even if the resize throws.
                        suspendTotalHfwUpdates = true;
                        CurrentTileLayer.SuspendTileUpdates = true;
                        CurrentTileLayer.TileHfw = tileHfw.ToBaseType().ToPluginType();
                        suspendTotalHfwUpdates = false;
                        CurrentTileLayer.ResizeWithMask(newColumns, newTileCountVertical);
                    }
                    finally
                    {
                        suspendTotalHfwUpdates = false;
                        CurrentTileLayer.SuspendTileUpdates = false;
                    }
                }
                else
                {
                    // Tile width is unchanged here; only the column count changes and the current
                    // row count is kept.
                    try
                    {
                        // No need to update TileHfw direct
                        // We will use the TilesXYLock (= TotalHfwLock) resizing 
                        CurrentTileLayer.SuspendTileUpdates = true;
                        CurrentTileLayer.ResizeWithMask(newColumns, Rows);
                    }
                    finally
                    {
                        CurrentTileLayer.SuspendTileUpdates = false;
                    }
                }
                // Every queued change finishes by asking the layer to refresh its grid mask.
                CurrentTileLayer.TryRefreshGridMask();
            });
        }

        /// <summary>
        /// Gets the nuber of rows
        /// </summary>
        public uint Rows
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return CurrentTileLayer.Rows;
                }
                return 1;
            }
        }

        /// <summary>
        /// Set rows of tile layer
        /// </summary>
        public void SetRows(uint newRows, bool totalHfwLocked)
        {
            // The layer is captured when the call is made, and the resize acts on that instance
            // even if the current layer changes before the worker runs.
            var layer = CurrentTileLayer;
            if (newRows == layer.Rows)
            {
                return;
            }

            UpdateTileLayerOnBackgroundWorker(() =>
            {
                try
                {
                    // No need to update TileHfw direct
                    // We will use the TilesXYLock (= TotalHfwLock) resizing 
                    layer.SuspendTileUpdates = true;
                    // Columns is read when the action runs, not when it was queued.
                    layer.ResizeWithMask(Columns, newRows);
                }
                finally
                {
                    layer.SuspendTileUpdates = false;
                }

                CurrentTileLayer.TryRefreshGridMask();
            });
        }

        /// <summary>
        /// Gets the horizontal fieldwidth of a single tile
        /// </summary>
        public Length TileHfw
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return CurrentTileLayer.TileHfw.ToRendarioType();
                }
                return null;
            }
        }

        /// <summary>
        /// Set the tile hfw
        /// </summary>
        public void SetTileHfw(Length newTileHfw, bool totalHfwLocked)
        {
            // Requires a current layer; an equal width returns without queuing work.
            if (CurrentTileLayer.TileHfw.ToRendarioType() == newTileHfw)
            {
                return;
            }

            UpdateTileLayerOnBackgroundWorker(() =>
            {
                // With total width locked, the layer's total width and total height stay fixed,
                // and the column and row counts are recomputed to fit tiles of the new size.
                if (totalHfwLocked)
                {
                    Length tileVfw = CurrentTileLayer.TileHfw.ToRendarioType() * CurrentTileLayer.TilePixelHeight / CurrentTileLayer.TilePixelWidth;

                    Length VFW = StagePositioning.GetTotalSize(CurrentTileLayer.Rows, tileVfw, new Percentage(CurrentTileLayer.VerticalOverlap * 100));
                    Length HFW = StagePositioning.GetTotalSize(CurrentTileLayer.Columns, CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(CurrentTileLayer.HorizontalOverlap * 100));

                    // Columns use the view model's cached OverlapHorizontal, while rows read the
                    // vertical overlap from the layer.
                    uint newColumns = StagePositioning.GetTileCount(newTileHfw, HFW, OverlapHorizontal);
                    uint newRows = StagePositioning.GetTileCount(newTileHfw * CurrentTileLayer.TilePixelHeight / CurrentTileLayer.TilePixelWidth, VFW, new Percentage(CurrentTileLayer.VerticalOverlap * 100));
                    try
                    {
                        CurrentTileLayer.SuspendTileUpdates = true;
                        CurrentTileLayer.TileHfw = newTileHfw.ToBaseType().ToPluginType();
                        CurrentTileLayer.ResizeWithMask(newColumns, newRows);
                    }
                    finally
                    {
                        CurrentTileLayer.SuspendTileUpdates = false;
                    }
                }
                else
                {
                    // Otherwise only the tile width changes and the counts are kept, so the total
                    // width changes with it.
                    CurrentTileLayer.TileHfw = newTileHfw.ToBaseType().ToPluginType();
                }

                CurrentTileLayer.TryRefreshGridMask();
                // Raised on the worker thread, after the mask has been refreshed.
                OnPropertyChanged(nameof(TileHfw));
            });
        }

        /// <summary>
        /// Gets the horizontal fieldwidth of the total tile set
        /// </summary>
        public Length TotalHfw
        {
            // Computed from the layer on every read, so it follows column, tile width and overlap
            // changes.
            get
            {
                if (CurrentTileLayer != null)
                {
                    return StagePositioning.GetTotalSize(CurrentTileLayer.Columns, CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
                }
                return null;
            }
        }

        /// <summary>
        /// Set the total hfw
        /// </summary>
        public void SetTotalHfw(Length newTotalHfw, bool tilesXYLocked)
        {
            // Equal totals return without queuing work. The branch below is chosen by the
            // TileHFWLocked property when the action runs.
            if (newTotalHfw == TotalHfw)
            {
                return;
            }

            UpdateTileLayerOnBackgroundWorker(() =>
            {
                if (TileHFWLocked)
                {
                    // With tile width locked, the column count is recomputed for the new total and
                    // rows are scaled by the same ratio, rounded up. For example, 4 columns
                    // becoming 6 with 3 rows gives 6 / 4 × 3 = 4.5, so 5 rows.
                    uint newColumns = StagePositioning.GetTileCount(CurrentTileLayer.TileHfw.ToRendarioType(), newTotalHfw, new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
                    uint newRows = (uint)Math.Ceiling(((double)newColumns / CurrentTileLayer.Columns) * CurrentTileLayer.Rows);

                    try
                    {
                        CurrentTileLayer.SuspendTileUpdates = true;
                        CurrentTileLayer.ResizeWithMask(newColumns, newRows);
                    }
                    finally
                    {
                        CurrentTileLayer.SuspendTileUpdates = false;
                        // Raised in finally, so listeners refresh even when the resize throws.
                        OnPropertyChanged(nameof(TotalHfw));
                    }
                }
                else
                {
                    // Otherwise the existing columns are kept and tiles are widened or narrowed to
                    // span the new total.
                    Length tileHfw = StagePositioning.GetTileSize(CurrentTileLayer.Columns, newTotalHfw, new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
                    CurrentTileLayer.TileHfw = tileHfw.ToBaseType().ToPluginType();
                }

                CurrentTileLayer.TryRefreshGridMask();
            });
        }

        /// <summary>
        /// Holds the user's entry even when it fails validation; only a valid value is written to
        /// the layer.
        /// </summary>
        Percentage overlapVertical;
        /// <summary>
        /// Gets or sets the vertical overlap percentage
        /// </summary>
        public Percentage OverlapVertical
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return overlapVertical;
                }
                return null;
            }
            set
            {
                // Null entries and unchanged values are ignored.
                if (CurrentTileLayer != null && value != null && overlapVertical != value)
                {
                    overlapVertical = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapVertical));
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapVerticalPixels));

                    if (GetErrors(nameof(OverlapVertical)).Count == 0)
                    {
                        CurrentTileLayer.VerticalOverlap = value.ToDouble();
                    }
                }
            }
        }

        Percentage overlapHorizontal;
        /// <summary>
        /// Gets or sets the horizontal overlap percentage
        /// </summary>
        public Percentage OverlapHorizontal
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return overlapHorizontal;
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null && value != null && this.overlapHorizontal != value)
                {
                    this.overlapHorizontal = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapHorizontal));
                    OnPropertyChanged(nameof(TileSetEditViewModel.OverlapHorizontalPixels));

                    // Same as the vertical case: an invalid percentage stays in the cache and in
                    // the field but does not reach the layer.
                    if (GetErrors(nameof(OverlapHorizontal)).Count == 0)
                    {
                        CurrentTileLayer.HorizontalOverlap = value.ToDouble();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or set the horizontal overlap as absolute pixel value
        /// </summary>
        public int? OverlapHorizontalPixels
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    // Converts the overlap fraction to pixels, rounded; for example, 10% of 2048
                    // px is 204.8, which reads as 205.
                    return (int)Math.Round(CurrentTileLayer.TilePixelWidth * OverlapHorizontal.ToDouble(), 0);
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null)
                {
                    Percentage overlap = null;
                    if (value.HasValue)
                    {
                        // Chooses the roundest percentage that still reads back as the typed pixel
                        // count. Percentages between the lower and upper bound round back to the
                        // same count, and the bounds are rounded to 10 decimals to absorb
                        // floating-point noise. A whole percent is preferred, then a tenth, then
                        // the exact value to 2 decimals.
                        double lowerBound = Math.Round(100 * (value.Value - 0.5) / CurrentTileLayer.TilePixelWidth, 10);
                        double upperBound = Math.Round(100 * (value.Value + 0.49999) / CurrentTileLayer.TilePixelWidth, 10);
                        double wholePercent = Math.Floor(upperBound);
                        double tenthPercent = Math.Floor(upperBound * 10) / 10;
                        double percent;
                        // Example at 2048 px: 205 px gives bounds of 9.985 and 10.034, so 10% is
                        // chosen. 3 px gives bounds of 0.122 and 0.171; 0 and 0.1 both fall below
                        // 0.122, so it falls back to 0.146 rounded to 0.15%.
                        if (wholePercent >= lowerBound)
                        {
                            percent = wholePercent;
                        }
                        else if (tenthPercent >= lowerBound)
                        {
                            percent = tenthPercent;
                        }
                        else
                        {
                            percent = Math.Round(100.0 * value.Value / CurrentTileLayer.TilePixelWidth, 2);
                        }
                        overlap = new Percentage(percent);
                    }
                    // A null entry reaches OverlapHorizontal as null, which that setter ignores,
                    // so clearing the pixel field leaves the overlap unchanged.
                    OverlapHorizontal = overlap;
                }
            }
        }

        /// <summary>
        /// Gets or set the vertical overlap as absolute pixel value
        /// </summary>
        public int? OverlapVerticalPixels
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return (int)Math.Round(CurrentTileLayer.TilePixelHeight * OverlapVertical.ToDouble(), 0);
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null)
                {
                    Percentage overlap = null;
                    if (value.HasValue)
                    {
                        // The same search as the horizontal case, based on tile pixel height.
                        double lowerBound = Math.Round(100 * (value.Value - 0.5) / CurrentTileLayer.TilePixelHeight, 10);
                        double upperBound = Math.Round(100 * (value.Value + 0.49999) / CurrentTileLayer.TilePixelHeight, 10);
                        double wholePercent = Math.Floor(upperBound);
                        double tenthPercent = Math.Floor(upperBound * 10) / 10;
                        double percent;
                        if (wholePercent >= lowerBound)
                        {
                            percent = wholePercent;
                        }
                        else if (tenthPercent >= lowerBound)
                        {
                            percent = tenthPercent;
                        }
                        else
                        {
                            percent = Math.Round(100.0 * value.Value / CurrentTileLayer.TilePixelHeight, 2);
                        }
                        overlap = new Percentage(percent);
                    }
                    OverlapVertical = overlap;
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin X
        /// </summary>
        public Length OriginX
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    // A missing X reads as the default value of its type rather than as null; Y
                    // behaves the same way.
                    return CurrentTileLayer.Origin.X.GetValueOrDefault().ToRendarioType();
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null && value != null)
                {
                    // Origin is replaced as a whole, so each setter copies the other five axes
                    // from the current origin and changes only its own.
                    Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                    CurrentTileLayer.Origin = (new Position(value.ToBaseType(), oldPosition.Y, oldPosition.Z, oldPosition.R, oldPosition.AT, oldPosition.BT)).ToPluginType();
                    OnPropertyChanged(nameof(TileSetEditViewModel.OriginX));
                }
            }
        }


        /// <summary>
        /// Gets or sets the origin Y
        /// </summary>
        public Length OriginY
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return CurrentTileLayer.Origin.Y.GetValueOrDefault().ToRendarioType();
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null && value != null)
                {
                    Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                    CurrentTileLayer.Origin = (new Position(oldPosition.X, value.ToBaseType(), oldPosition.Z, oldPosition.R, oldPosition.AT, oldPosition.BT)).ToPluginType();
                    OnPropertyChanged(nameof(TileSetEditViewModel.OriginY));
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin R
        /// </summary>
        public Angle OriginR
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    // Unlike X and Y, a missing R reads as null; tilt and Z behave the same way.
                    if (CurrentTileLayer.Origin.R.HasValue)
                    {
                        return CurrentTileLayer.Origin.R.GetValueOrDefault().ToRendarioType();
                    }
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null && value != null)
                {
                    Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                    CurrentTileLayer.Origin = (new Position(oldPosition.X, oldPosition.Y, oldPosition.Z, value.ToBaseType(), oldPosition.AT, oldPosition.BT)).ToPluginType();
                    OnPropertyChanged(nameof(TileSetEditViewModel.OriginR));
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin tilt
        /// </summary>
        public Angle OriginTilt
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    if (CurrentTileLayer.Origin.AT.HasValue)
                    {
                        return CurrentTileLayer.Origin.AT.GetValueOrDefault().ToRendarioType();
                    }
                }
                return null;
            }
            set
            {
                // Null is accepted and removes the tilt axis from the origin; UseStageT relies on
                // this when it is switched off.
                if (CurrentTileLayer != null)
                {
                    Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                    CurrentTileLayer.Origin = (new Position(oldPosition.X, oldPosition.Y, oldPosition.Z, oldPosition.R, value == null ? null : value.ToBaseType(), oldPosition.BT)).ToPluginType();
                    OnPropertyChanged(nameof(TileSetEditViewModel.OriginTilt));
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin Z
        /// </summary>
        public Length OriginZ
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    if (CurrentTileLayer.Origin.Z.HasValue)
                    {
                        return CurrentTileLayer.Origin.Z.GetValueOrDefault().ToRendarioType();
                    }
                }
                return null;
            }
            set
            {
                if (CurrentTileLayer != null)
                {
                    // A null value removes Z from the origin; UseStageZ relies on this when it is
                    // switched off.
                    if (value == null)
                    {
                        Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                        CurrentTileLayer.Origin = (new Position(oldPosition.X, oldPosition.Y, null, oldPosition.R, oldPosition.AT, oldPosition.BT)).ToPluginType();
                    }
                    else
                    {
                        Position oldPosition = CurrentTileLayer.Origin.ToBaseType();
                        CurrentTileLayer.Origin = (new Position(oldPosition.X, oldPosition.Y, value.ToBaseType(), oldPosition.R, oldPosition.AT, oldPosition.BT)).ToPluginType();
                    }
                    OnPropertyChanged(nameof(TileSetEditViewModel.OriginZ));
                }
            }
        }

        /// <summary>
        /// Gets or sets the scan rotation
        /// </summary>
        public Angle ScanRotation
        {
            get
            {
                if (CurrentTileLayer != null)
                {
                    return CurrentTileLayer.ScanRotation.ToRendarioType();
                }
                return null;
            }
            set
            {
                // This setter raises no notification itself; the ScanRotation branch of
                // OnCurrentTileLayerPropertyChanged raises it when the layer reports the change.
                // Null is stored as the empty angle.
                if (CurrentTileLayer != null)
                {
                    CurrentTileLayer.ScanRotation = value == null ? new AngleValue(Rendario.Applications.Perseus.Base.Types.Angle.Empty.Radians) : new AngleValue(value.ToBaseType().Radians);
                }
            }
        }

        bool useStageZ = false;
        /// <summary>
        /// Gets or sets a value indicating if the origin z is used
        /// </summary>
        public bool UseStageZ
        {
            // Switching on fills Z with the current stage Z when connected, or with 10 mm
            // otherwise; switching off clears Z from the origin. StageZEnabled follows the new
            // value.
            get { return useStageZ; }
            set
            {
                if (useStageZ != value)
                {
                    SetUseStageZ(value);
                    StageZEnabled = value;

                    if (useStageZ)
                    {
                        if (IsConnected)
                        {
                            OriginZ = microscopeManager.CurrentStagePosition.Z.GetValueOrDefault().ToRendarioType();
                        }
                        else
                        {
                            OriginZ = new Length(10, LinearUnit.Millimeters);
                        }
                    }
                    else
                    {
                        OriginZ = null;
                    }
                }
            }
        }

        /// <summary>
        /// Changes the flag and notifies without touching the origin; UpdateState uses this to
        /// mirror the layer's state.
        /// </summary>
        private void SetUseStageZ(bool value)
        {
            useStageZ = value;
            OnPropertyChanged(nameof(TileSetEditViewModel.UseStageZ));
        }

        bool useStageT = false;
        /// <summary>
        /// Gets or sets a value indicating if the origin tilt is used
        /// </summary>
        public bool UseStageT
        {
            // Mirrors UseStageZ for the tilt axis; when disconnected, the default is 0 degrees.
            get { return useStageT; }
            set
            {
                if (useStageT != value)
                {
                    SetUseStageT(value);
                    StageTEnabled = value;

                    if (useStageT)
                    {
                        if (IsConnected)
                        {
                            OriginTilt = microscopeManager.CurrentStagePosition.AT.GetValueOrDefault().ToRendarioType();
                        }
                        else
                        {
                            OriginTilt = new Angle(0, AngleUnit.Degrees);
                        }
                    }
                    else
                    {
                        OriginTilt = null;
                    }
                }
            }
        }

        private void SetUseStageT(bool value)
        {
            useStageT = value;
            OnPropertyChanged(nameof(TileSetEditViewModel.UseStageT));
        }

        bool stageZEnabled = false;
        /// <summary>
        /// Gets or sets a value indicating if the UseStageZ checkbox may be changed
        /// </summary>
        public bool StageZEnabled
        {
            // Used by the view for the UseStageZ checkbox. UpdateState sets it only when Z is in
            // use and acquisition parameters are editable.
            get { return stageZEnabled; }
            set
            {
                if (stageZEnabled != value)
                {
                    stageZEnabled = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.StageZEnabled));
                }
            }
        }

        bool stageTEnabled = false;
        /// <summary>
        /// Gets or sets a value indicating if the UseStageT checkbox may be changed
        /// </summary>
        public bool StageTEnabled
        {
            get { return stageTEnabled; }
            set
            {
                if (stageTEnabled != value)
                {
                    stageTEnabled = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.StageTEnabled));
                }
            }
        }

        /// <summary>
        /// Gets or sets the current layer
        /// </summary>
        public object CurrentLayer
        {
            // Untyped entry point for the selected layer; a value that is not an ITileLayer
            // becomes null.
            get { return CurrentTileLayer; }
            set
            {
                if (value != CurrentTileLayer)
                {
                    CurrentTileLayer = value as ITileLayer;
                    OnCurrentLayerSet();
                }
            }
        }

        /// <summary>
        /// Called after the current layer has changed
        /// </summary>
        protected virtual void OnCurrentLayerSet()
        {
            // Editability is recomputed after the debounce delay, but with no layer IsEditable is
            // cleared at once so no edits are possible in the meantime.
            Debounce();

            if (CurrentTileLayer == null)
            {
                IsEditable = false;
            }

            // Re-raises every bound value, since all of them read through to the new layer.
            OnPropertyChanged(nameof(TileSetEditViewModel.CurrentLayer));
            OnPropertyChanged(nameof(TileSetEditViewModel.OriginX));
            OnPropertyChanged(nameof(TileSetEditViewModel.OriginY));
            OnPropertyChanged(nameof(TileSetEditViewModel.OriginZ));
            OnPropertyChanged(nameof(TileSetEditViewModel.OriginR));
            OnPropertyChanged(nameof(TileSetEditViewModel.OriginTilt));
            OnPropertyChanged(nameof(TileSetEditViewModel.UseStageZ));
            OnPropertyChanged(nameof(TileSetEditViewModel.UseStageT));
            OnPropertyChanged(nameof(TileSetEditViewModel.OverlapVertical));
            OnPropertyChanged(nameof(TileSetEditViewModel.OverlapHorizontal));
            OnPropertyChanged(nameof(TileSetEditViewModel.TileHfw));
            OnPropertyChanged(nameof(TileSetEditViewModel.TotalHfw));
            OnPropertyChanged(nameof(TileSetEditViewModel.Columns));
            OnPropertyChanged(nameof(TileSetEditViewModel.Rows));
            OnPropertyChanged(nameof(TileSetEditViewModel.PixelSize));
            OnPropertyChanged(nameof(TileSetEditViewModel.DisplayName));
            OnPropertyChanged(nameof(TileSetEditViewModel.TilesToAcquire));
            OnPropertyChanged(nameof(TileSetEditViewModel.TotalTiles));
            OnPropertyChanged(nameof(TileSetEditViewModel.TilesAcquired));
        }

        int tilesToAcquire;
        /// <summary>
        /// Gets the total number of tiles that need to be acquired from the microscope
        /// TilesToAcquire = TotalTiles - TilesAcquired (which should considered already pre-acquired)
        /// </summary>
        public int TilesToAcquire
        {
            // These counts are updated by UpdateTileCount from the layer; each setter notifies
            // only on change.
            get { return tilesToAcquire; }
            private set
            {
                if (tilesToAcquire != value)
                {
                    tilesToAcquire = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.TilesToAcquire));
                }
            }
        }

        int tilesAcquired;
        /// <summary>
        /// Gets a value indicating the number of acquired tiles
        /// </summary>
        public int TilesAcquired
        {
            get { return tilesAcquired; }
            set
            {
                if (tilesAcquired != value)
                {
                    tilesAcquired = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.TilesAcquired));
                }
            }
        }

        int totalTiles;
        /// <summary>
        /// Gets a value indicating the total number of tiles
        /// </summary>
        public int TotalTiles
        {
            get { return totalTiles; }
            private set
            {
                if (totalTiles != value)
                {
                    totalTiles = value;
                    OnPropertyChanged(nameof(TileSetEditViewModel.TotalTiles));
                }
            }
        }

        public TimeSpan? ElapsedAcquisitionTime
        {
            // Null without a layer; refreshed by the ElapsedAcquisitionTime branch of the layer
            // handler.
            get
            {
                return CurrentTileLayer?.ElapsedAcquisitionTime;
            }
        }

        /// <summary>
        /// Updates the number of acquired tiles
        /// </summary>
        public void UpdateTileCount()
        {
            // Called from UpdateState on the timer thread; without a layer the previous counts are
            // kept.
            if (CurrentTileLayer != null)
            {
                TilesToAcquire = CurrentTileLayer.CountTilesToAcquire();
                TilesAcquired = CurrentTileLayer.CountAcquiredTiles();
                TotalTiles = CurrentTileLayer.CountTiles();
            }
        }

        public DiskSpaceInfo DiskSpaceNeeded
        {
            get { return diskSpaceNeeded; }
            set
            {
                // Assigned from the estimation task, which resumes off the calling context because
                // of ConfigureAwait(false).
                if (diskSpaceNeeded != value)
                {
                    diskSpaceNeeded = value;
                    OnPropertyChanged(nameof(DiskSpaceNeeded));
                }
            }
        }

        private async Task UpdateDiskSpaceNeeded()
        {
            // Takes a snapshot of the layer so a layer switch during the await does not mix two
            // layers in one result.
            ITileLayer tileLayer = CurrentTileLayer;
            var layerManager = layersManager.GetTileLayerManager(tileLayer);
            if (layerManager != null && tileLayer != null)
            {
                long availableSpace = this.serviceFactory.GetService<IApplicationService>().GetAvailableDiskSpace();

                try
                {
                    // Cancels any earlier estimate before starting this one; a cancelled estimate
                    // ends in the empty catch below without updating the result.
                    CancelDiskEstimation();
                    var dataSizeEstimate = await layerManager.EstimateDataSizeAsync(tileLayer, cancellationTokenSource.Token).ConfigureAwait(false);

                    // Arguments are space needed, space available and total. Needed is total minus
                    // what is already acquired; for example, a total of 10 with 4 acquired gives
                    // 6.
                    DiskSpaceNeeded =
                        new DiskSpaceInfo(dataSizeEstimate.Total - dataSizeEstimate.Acquired, availableSpace,
                            dataSizeEstimate.Total);
                }
                catch (OperationCanceledException)
                {
                    // don't care
                }
                catch (Exception e)
                {
                    Log.Error(this, "Error occured during tile set space estimation.", e);
                }
            }
            else
            {
                // No layer or layer manager resets the result to zero.
                DiskSpaceNeeded = new DiskSpaceInfo(0, 0, 0);
            }
        }

        private void CancelDiskEstimation()
        {
            // The lock keeps two callers from disposing and replacing the source at the same time.
            lock (cancelLock)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Gets the minimum total hfw allowed
        /// </summary>
        public Length TotalHfwMin
        {
            get
            {
                // Example: TileHfwMin 100 µm × ColumnsMin 2 gives 200 µm; overlap is not taken
                // into account here.
                if (CurrentTileLayerLimits == null)
                {
                    return null;
                }
                return CurrentTileLayerLimits.TileHfwMin.ToRendarioType() * CurrentTileLayerLimits.ColumnsMin;
            }
        }

        /// <summary>
        /// Gets the maximum total hfw allowed
        /// </summary>
        public Length TotalHfwMax
        {
            get
            {
                // Needs a current layer whenever limits are set, because the computation reads it
                // without a null check.
                if (CurrentTileLayerLimits == null)
                {
                    return null;
                }
                // The Max number of Single Tiles in the mosaic (= Width * Height)
                uint colMax = (uint)Math.Floor(Math.Sqrt(CurrentTileLayerLimits.TilesMax / ((double)Rows / Columns)));
                // Keeps the current rows-to-columns ratio and finds the most columns whose grid
                // stays within TilesMax. For example, TilesMax 10000 with 50 rows and 100 columns
                // gives a ratio of 0.5, and √20000 ≈ 141.4 gives 141 columns. The total is then
                // computed with the current tile width and overlap.
                return StagePositioning.GetTotalSize(colMax, CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(CurrentTileLayer.HorizontalOverlap * 100));
            }
        }

        /// <summary>
        /// Command to acquire HFW, StageX and StageY from microscope
        /// </summary>
        public IMapsCommand FromMicroscopeCommand { get; }

        /// <summary>
        /// Function to validate whether FromMicroscopeCommand can be executed
        /// </summary>
        private bool IsFromMicroscopeCommandEnabled()
        {
            // No connection check is needed here because UpdateState already requires a connection
            // for CanEditAcquisitionParameters.
            return IsEditable && CanEditAcquisitionParameters;
        }

        /// <summary>
        /// Command to apply HFW to microscope
        /// </summary>
        public IMapsCommand ToMicroscopeCommand { get; }

        /// <summary>
        /// Function to validate whether ToMicroscopeCommand can be executed
        /// </summary>
        private bool IsToMicroscopeCommandEnabled()
        {
            // Requires a layer, an activated license, a connected microscope, an editable state
            // and no system lock.
            var isConnectedAndActivated = false;

            if (CurrentTileLayer != null)
            {
                isConnectedAndActivated = LicenseService.GetLicense(LicenseOptionName.OpticalTileAcquisition).IsActivated && IsConnected;
            }

            return IsEditable && isConnectedAndActivated && !systemLockService.IsLocked;
        }

        /// <summary>
        /// Apply the microscope values for horizontal total field width, stage x and y position to the tile layer
        /// </summary>
        private void GetValuesFromMicroscope()
        {
            // Runs on the thread pool so microscope access does not block the caller; failures are
            // caught and reported inside ApplySettingsFromMicroscope.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                ApplySettingsFromMicroscope();
            });
        }

        /// <summary>
        /// Apply the horizontal field width value from the tile layer the microscope
        /// </summary>
        private void SetValuesToMicroscope()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                ApplySettingsToMicroscope();
            });
        }

        /// <summary>
        /// this function gets called by the command executes
        /// entire logic to apply the microscope settings goes here
        /// </summary>
        protected virtual void ApplySettingsToMicroscope()
        {
            // Errors are logged and shown in a message dialog; nothing is rethrown to the thread
            // pool.
            try
            {
                // Current Tile Layer should always update to the microscope
                microscopeManager.ApplyTileSetDefinition(this, CurrentTileLayer);
            }
            catch (Exception e)
            {
                Log.Error(this,
                    "Exception caught in ApplySettingsToMicroscope.", e);

                dialogService.ShowMessage("Error",
                    "Unable to apply tile set settings", ButtonPreset.OK, DialogIcon.Exclamation);
            }
        }

        /// <summary>
        /// this function gets called by the command executes
        /// entire logic to apply the microscope settings goes here
        /// </summary>
        protected virtual void ApplySettingsFromMicroscope()
        {
            try
            {
                // Current Tile Layer should always update from the microscope
                microscopeManager.ApplyMicroscopeSettings(CurrentTileLayer);

                // The microscope may have changed tile width and limits, so the derived values are
                // re-raised as well.
                OnPropertyChanged(nameof(TileHfw));
                OnPropertyChanged(nameof(TotalHfw));
                OnPropertyChanged(nameof(CurrentTileLayerLimits));
                OnPropertyChanged(nameof(PixelSize));
                OnPropertyChanged(nameof(PixelSizeMax));
                OnPropertyChanged(nameof(PixelSizeMin));
            }
            catch (Exception e)
            {
                Log.Error(this,
                    "Exception caught in ApplySettingsFromMicroscope.", e);

                dialogService.ShowMessage("Error",
                    "Unable to apply microscope settings", ButtonPreset.OK, DialogIcon.Exclamation);
            }
        }

        public bool AutoStretchHistogram
        {
            // Reads and writes the layer without a null check, so it requires a current layer.
            get
            {
                return CurrentTileLayer.AutoHistogramEqualization;
            }
            set
            {
                CurrentTileLayer.AutoHistogramEqualization = value;
                OnPropertyChanged(nameof(AutoStretchHistogram));
            }
        }

        public TileSetLockFieldsViewModel TileSetLockFieldsVm { get; }
        private void SubscribeToTileSetLockFieldsVmEvents()
        {
            // Detached again by UnSubscribeFromTileSetLockFieldsVmEvents during disposal.
            TileSetLockFieldsVm.ErrorsChanged += TileSetLockFieldsVm_ErrorsChanged;

            TileSetLockFieldsVm.PropertySet += TileSetLockFieldsVm_PropertySet;
        }

        private void UnSubscribeFromTileSetLockFieldsVmEvents()
        {
            TileSetLockFieldsVm.ErrorsChanged -= TileSetLockFieldsVm_ErrorsChanged;

            TileSetLockFieldsVm.PropertySet -= TileSetLockFieldsVm_PropertySet;
        }

        private void TileSetLockFieldsVm_PropertySet(object sender, string propertyName)
        {
            // Rows, columns and tile width take the total-width lock as their flag, while total
            // width takes the tiles XY lock. Each call queues a background change.
            switch (propertyName)
            {
                case nameof(TileSetLockFieldsViewModel.Rows):
                    SetRows(TileSetLockFieldsVm.Rows, TotalHFWLocked);
                    break;
                case nameof(TileSetLockFieldsViewModel.Columns):
                    SetColumns(TileSetLockFieldsVm.Columns, TotalHFWLocked);
                    break;
                case nameof(TileSetLockFieldsViewModel.TileHfw):
                    SetTileHfw(TileSetLockFieldsVm.TileHfw, TotalHFWLocked);
                    break;
                case nameof(TileSetLockFieldsViewModel.TotalHfw):
                    SetTotalHfw(TileSetLockFieldsVm.TotalHfw, TilesXYLocked);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any change in the child's errors republishes the full error set for the layer.
        /// </summary>
        private void TileSetLockFieldsVm_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            UpdateErrors();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // The token source is disposed first and set to null, so an estimate that starts
                // later cannot reuse it.
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;

                // Teardown runs under the same lock as Debounce and the timer handler, so neither
                // can start or stop the timer while it is being disposed.
                lock (lockDebounceTimer)
                {
                    if (debounceTimer != null)
                        debounceTimer.Elapsed -= DebounceTimer_Elapsed;

                    UnSubscribeFromTileSetLockFieldsVmEvents();

                    if (currentTileLayer != null)
                    {
                        currentTileLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
                        layerLockService[currentTileLayer.Guid].IsLockedChanged -= layerLockService_IsLockedChanged;
                        currentTileLayer = null;
                    }
                    if (currentTileLayerLimits != null)
                    {
                        currentTileLayerLimits.PropertyChanged -= CurrentTileLayerLimits_PropertyChanged;
                        currentTileLayerLimits = null;
                    }

                    debounceTimer?.Dispose();
                    debounceTimer = null;

                    // Closes a progress dialog that may still be showing for a running worker.
                    updateTileLayerWorkingDialog?.Dispose();
                    updateTileLayerWorkingDialog = null;
                }
            }
            base.OnDispose(disposing);
        }

        #region Debounce timer

        /// <summary>
        /// Guards starting, stopping and disposing debounceTimer across the caller's thread and the
        /// timer thread.
        /// </summary>
        readonly object lockDebounceTimer = new object();

        protected Pen FocusMarkerPen { get; set; }
        protected System.Drawing.Brush FocusLabelBrush { get; set; }
        private Timer debounceTimer;

        /// <summary>
        /// Event handler for debounce timer elapsed event.
        /// This is triggered after the specified interval after the last call to Debounce.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        private void DebounceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Only stopping the timer happens under the lock; UpdateState runs outside it, so
                // a Debounce during the update can restart the timer without waiting.
                lock (lockDebounceTimer)
                {
                    if (IsDisposed)
                    {
                        return;
                    }
                    debounceTimer?.Stop();
                }

                UpdateState();
            }
            catch (Exception ex)
            {
                // The timer thread has no caller to pass an exception to, so failures are logged
                // here.
                Log.Error(this, "@Exception occured in DebounceTimer Elepsed event", ex);
            }
        }

        protected void Debounce()
        {
            lock (lockDebounceTimer)
            {
                if (IsDisposed)
                {
                    return;
                }
                // Stop followed by Start restarts the full interval. For example, calls at 0, 100
                // and 250 ms lead to one UpdateState at about 450 ms.
                debounceTimer?.Stop();
                debounceTimer?.Start();
            }
        }

        protected virtual void UpdateState()
        {
            // Without a layer, only IsEditable and the two command states are refreshed.
            IsEditable = CurrentTileLayer != null;
            if (CurrentTileLayer != null)
            {
                bool editingEnabled = LicenseService.GetLicense(LicenseOptionName.OpticalTileAcquisition).IsActivated && IsConnected;

                // Acquisition parameters can be edited only with an activated license, a connected
                // microscope, no tiles acquired yet and the layer not locked. This is computed
                // before StageZEnabled and StageTEnabled, which read it.
                CanEditAcquisitionParameters = editingEnabled &&
                    !CurrentTileLayer.HasAcquiredTiles && !layerLockService[CurrentTileLayer.Guid].IsLocked;

                // SetUseStageZ and SetUseStageT mirror the origin into the flags without going
                // through the UseStage setters, so the origin is not rewritten.
                SetUseStageZ(CurrentTileLayer.Origin.Z.HasValue);
                SetUseStageT(CurrentTileLayer.Origin.AT.HasValue);
                StageZEnabled = UseStageZ && CanEditAcquisitionParameters;
                StageTEnabled = UseStageT && CanEditAcquisitionParameters;

                UpdateCanEditDisplayName();

                UpdateTileCount();
                // The disk estimate runs without being awaited; a newer call cancels an older one.
                Task.Run(() => UpdateDiskSpaceNeeded());
            }
            // Raised in every case, so the commands also turn off once the layer is cleared.
            ToMicroscopeCommand.RaiseCanExecuteChanged();
            FromMicroscopeCommand.RaiseCanExecuteChanged();
        }
        #endregion Debounce timer

        private void UpdateCanEditDisplayName()
        {
            CanEditDisplayName = CanRenameTileLayer();
        }

        protected virtual bool CanRenameTileLayer()
        {
            // Renaming needs an activated license, the Rename permission on the layer and no lock
            // on it. This is called from UpdateState only when a layer is set.
            var licenseActivated = LicenseService.GetLicense(LicenseOptionName.OpticalTileAcquisition).IsActivated;
            if (!licenseActivated)
            {
                return false;
            }

            bool hasRenamePermissions = currentTileLayer.Permissions.HasFlag(LayerPermission.Rename);

            bool isLocked = layerLockService[currentTileLayer.Guid].IsLocked;

            return hasRenamePermissions && !isLocked;
        }

        /// <summary>
        /// Changes that arrive while a worker is busy wait here; ApplyMaskCompleted starts the next
        /// one, so layer changes run one at a time in the order they were requested.
        /// </summary>
        private Queue<Action> updateTileLayerWorkerQueue = new Queue<Action>();
        private BackgroundWorker updateTileLayerWorker;
        private void CreateTileLayerBackgroundWorker(Action action)
        {
            // Each action gets a fresh worker, which ApplyMaskCompleted disposes.
            updateTileLayerWorker = new BackgroundWorker();
            updateTileLayerWorker.DoWork += (sender, args) =>
            {
                action();
            };
            updateTileLayerWorker.WorkerSupportsCancellation = false;
            updateTileLayerWorker.RunWorkerCompleted += ApplyMaskCompleted;

            /// enable and show progress dialog
            updateTileLayerWorkingDialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog(
                "Updating Tile Layer",
                 "Updating tile layer. Please wait...");
            // The dialog offers no cancel, in line with the worker not supporting cancellation.
            updateTileLayerWorkingDialog.IsCancelVisible = false;
            updateTileLayerWorkingDialog.ShowDialog();

            updateTileLayerWorker.RunWorkerAsync();
        }

        private void UpdateTileLayerOnBackgroundWorker(Action action)
        {
            // A non-null worker means a change is running, so the new action is queued rather than
            // started.
            if (updateTileLayerWorker != null)
            {
                updateTileLayerWorkerQueue.Enqueue(action);
                return;
            }
            else
            {
                CreateTileLayerBackgroundWorker(action);
            }
        }

        private readonly IDispatcherService dispatcher;

        private void ApplyMaskCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // disable progress indicator
            dispatcher.Invoke(new Action(() =>
            {
                updateTileLayerWorkingDialog?.Dispose();
            }));

            updateTileLayerWorker.Dispose();
            // The worker is cleared before the next action is dequeued, so
            // CreateTileLayerBackgroundWorker can store a new one.
            updateTileLayerWorker = null;

            // Exceptions thrown by the queued action arrive here as e.Error and are logged and
            // shown to the user.
            if (e.Error != null)
            {
                Log.Error(this, "Error applying mask.", e.Error);
                dialogService.ShowMessage("Error", "Error applying mask.", ButtonPreset.OK, DialogIcon.Error);
            }

            if (updateTileLayerWorkerQueue.Count > 0)
            {
                // Only one action is started here; the rest of the queue is drained one completion
                // at a time.
                CreateTileLayerBackgroundWorker(updateTileLayerWorkerQueue.Dequeue());
            }
        }
        IProgressDialogViewModel<IProgressContentViewModel> updateTileLayerWorkingDialog = null;
        /// <summary>
        /// Set by SetColumns while it changes tile width ahead of a resize; read by the TotalHfw
        /// branch of the layer handler.
        /// </summary>
        private bool suspendTotalHfwUpdates = false;

        protected void ShowWDInterpolation(IViewerObjectsService viewerObjectsService, IWdInterpolationData interpolationData, ILayer parentLayer)
        {
            // Each of the three points is handled the same way. If the point is present, its
            // marker and label are created on first use and then moved and restyled. If it is
            // absent, they are destroyed. Null data removes all three.
            if (interpolationData != null && interpolationData.Point1Position is not null)
            {
                if (ellipse_Focus1 == null)
                {
                    // Created on parentLayer only the first time; later calls reuse the existing
                    // object even if a different parent is passed.
                    ellipse_Focus1 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                }

                ellipse_Focus1.Position = interpolationData.Point1Position.Value;
                ellipse_Focus1.Pen = FocusMarkerPen;
                ellipse_Focus1.ScreenWidth = FocusMarkerSize;
                ellipse_Focus1.ScreenHeight = FocusMarkerSize;
                ellipse_Focus1.Visible = true;
                ellipse_Focus1.StickWithParent = false;

                if (label_Focus1 == null)
                {
                    label_Focus1 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                }

                label_Focus1.Position = interpolationData.Point1Position.Value;
                // The label sits at the marker position, displaced by (0, 5) in screen units so it
                // does not cover the marker.
                label_Focus1.ScreenDisplacement = new Point(0, 5);
                label_Focus1.Font = new Font(fontFamily, fontSize);
                label_Focus1.Brush = FocusLabelBrush;
                label_Focus1.Text = "Focus Point 1";
                label_Focus1.Visible = true;
                label_Focus1.StickWithParent = false;
            }
            else
            {
                if (ellipse_Focus1 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_Focus1);
                    ellipse_Focus1 = null;
                }

                if (label_Focus1 != null)
                {
                    viewerObjectsService.DestroyLabel(label_Focus1);
                    label_Focus1 = null;
                }
            }

            if (interpolationData != null && interpolationData.Point2Position is not null)
            {
                if (ellipse_Focus2 == null)
                {
                    ellipse_Focus2 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                }

                ellipse_Focus2.Position = interpolationData.Point2Position.Value;
                ellipse_Focus2.Pen = FocusMarkerPen;
                ellipse_Focus2.ScreenWidth = FocusMarkerSize;
                ellipse_Focus2.ScreenHeight = FocusMarkerSize;
                ellipse_Focus2.Visible = true;
                ellipse_Focus2.StickWithParent = false;

                if (label_Focus2 == null)
                {
                    label_Focus2 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                }

                label_Focus2.Position = interpolationData.Point2Position.Value;
                label_Focus2.ScreenDisplacement = new Point(0, 5);
                label_Focus2.Font = new Font(fontFamily, fontSize);
                label_Focus2.Brush = FocusLabelBrush;
                label_Focus2.Text = "Focus Point 2";
                label_Focus2.Visible = true;
                label_Focus2.StickWithParent = false;
            }
            else
            {
                if (ellipse_Focus2 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_Focus2);
                    ellipse_Focus2 = null;
                }

                if (label_Focus2 != null)
                {
                    viewerObjectsService.DestroyLabel(label_Focus2);
                    label_Focus2 = null;
                }
            }

            if (interpolationData != null && interpolationData.Point3Position is not null)
            {
                if (ellipse_Focus3 == null)
                {
                    ellipse_Focus3 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                }

                ellipse_Focus3.Position = interpolationData.Point3Position.Value;
                ellipse_Focus3.Pen = FocusMarkerPen;
                ellipse_Focus3.ScreenWidth = FocusMarkerSize;
                ellipse_Focus3.ScreenHeight = FocusMarkerSize;
                ellipse_Focus3.Visible = true;
                ellipse_Focus3.StickWithParent = false;

                if (label_Focus3 == null)
                {
                    label_Focus3 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                }

                label_Focus3.Position = interpolationData.Point3Position.Value;
                label_Focus3.ScreenDisplacement = new Point(0, 5);
                label_Focus3.Font = new Font(fontFamily, fontSize);
                label_Focus3.Brush = FocusLabelBrush;
                label_Focus3.Text = "Focus Point 3";
                label_Focus3.Visible = true;
                label_Focus3.StickWithParent = false;
            }
            else
            {
                if (ellipse_Focus3 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_Focus3);
                    ellipse_Focus3 = null;
                }

                if (label_Focus3 != null)
                {
                    viewerObjectsService.DestroyLabel(label_Focus3);
                    label_Focus3 = null;
                }
            }

        }

        protected void HideWDInterpolation(IViewerObjectsService viewerObjectsService)
        {
            // Destroys all focus markers and labels; fields already null are skipped, so a
            // repeated call has no effect.
            if (ellipse_Focus1 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_Focus1);
                ellipse_Focus1 = null;
            }

            if (label_Focus1 != null)
            {
                viewerObjectsService.DestroyLabel(label_Focus1);
                label_Focus1 = null;
            }

            if (ellipse_Focus2 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_Focus2);
                ellipse_Focus2 = null;
            }

            if (label_Focus2 != null)
            {
                viewerObjectsService.DestroyLabel(label_Focus2);
                label_Focus2 = null;
            }

            if (ellipse_Focus3 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_Focus3);
                ellipse_Focus3 = null;
            }

            if (label_Focus3 != null)
            {
                viewerObjectsService.DestroyLabel(label_Focus3);
                label_Focus3 = null;
            }
        }
    }
}
