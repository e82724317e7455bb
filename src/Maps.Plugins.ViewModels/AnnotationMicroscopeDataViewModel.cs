/*
 * Shows the microscope metadata stored with an annotation layer (focus and the Z, AT and BT origin
 * values) and moves the connected microscope to that annotation. Three event sources feed it: the
 * layer's PropertyChanged, the lock service's IsLockedChanged and the microscope manager's
 * IsConnectedChanged. The last two run UpdateState, which recomputes drive-to visibility, command
 * availability and the per-axis enabled flags from IsSameMicroscope. Turning an enabled flag off
 * also clears its checked flag, and DriveTo reads the checked flags to pick which axes go into the
 * move and whether focus is set first. Subscriptions made in the constructor and the
 * AnnotationLayer setter are removed in OnDispose.
 */
namespace Maps.Plugins.ViewModels
{
    using System;
    using System.ComponentModel;

    using Rendario.Applications.Perseus.Base.Types;
    using Maps.Common.Extensions;
    using Maps.LoggingService;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    using Services = Maps.Common.Services.MapsServices;
    using DialogService = Maps.Plugins.Interfaces.Services.DialogService;

    public class AnnotationMicroscopeDataViewModel : ViewModelBase
    {
        /// <summary>
        /// Must be non-null: the constructor subscribes to it without a check, and
        /// IsDriveToCommandEnabled reads IsLocked on every query.
        /// </summary>
        private readonly ISystemLockService systemLockService;

        /// <summary>
        /// May be null; every getter checks it, and the drive command stays disabled while it is
        /// null.
        /// </summary>
        private IAnnotationLayer annotationLayer;
        /// <summary>
        /// May be null, in which case DriveToIsVisible and IsSameMicroscope are both false.
        /// </summary>
        private IMicroscopeManager activeMicroscopeManager;

        private IMicroscopeFocus microscopeFocus;

        /// <summary>
        /// The enabled flags start false, so the first UpdateState only raises a change for them
        /// when IsSameMicroscope is true.
        /// </summary>
        private bool focusIsEnabled = false;
        /// <summary>
        /// Checked flags start false and are set for real by the AnnotationLayer setter; a flag is
        /// cleared whenever its matching enabled flag turns off.
        /// </summary>
        private bool focusChecked;

        private bool originZIsEnabled = false;
        private bool originZChecked;

        private bool originATIsEnabled = false;
        private bool originATChecked;

        private bool originBTIsEnabled = false;
        private bool originBTChecked;

        private bool driveToIsVisible = false;


        /// <summary>
        /// Resolved from the global service registry on each access; it is only used to report a
        /// failed move.
        /// </summary>
        private DialogService.IDialogService dialogService { get { return Services.GetService<DialogService.IDialogService>(); } }

        public AnnotationMicroscopeDataViewModel(
            IAnnotationLayer annotationLayer,
            IMicroscopeManager activeMicroscopeManager,
            ISystemLockService systemLockService,
            IMicroscopeFocus microscopeFocus)
        {
            this.annotationLayer = annotationLayer;
            this.activeMicroscopeManager = activeMicroscopeManager;
            this.systemLockService = systemLockService;

            this.microscopeFocus = microscopeFocus;

            // A null layer is accepted here, unlike the lock service below.
            if (annotationLayer != null)
            {
                annotationLayer.PropertyChanged += annotationLayer_PropertyChanged;
            }

            systemLockService.IsLockedChanged += SystemLockService_IsLockedChanged;
            if (activeMicroscopeManager != null)
            {
                activeMicroscopeManager.IsConnectedChanged += ActiveMicroscopeManager_IsConnectedChanged;
            }

            // The command's availability comes from IsDriveToCommandEnabled and is re-queried
            // whenever UpdateState runs.
            this.DriveToCommand = new MapsCommand(_ => DriveTo(), IsDriveToCommandEnabled, "DriveToCommand");

            // Must run after DriveToCommand is assigned, because UpdateState calls
            // RaiseCanExecuteChanged on it.
            this.UpdateState();
        }

        private void ActiveMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            this.UpdateState();
        }

        void SystemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// Only a StagePosition change is forwarded; it re-raises the origin values and their
        /// visibility, but not Focus or the enabled flags.
        /// </summary>
        void annotationLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StagePosition")
            {
                OnPropertyChanged("OriginZ");
                OnPropertyChanged("OriginAT");
                OnPropertyChanged("OriginBT");
                OnPropertyChanged("OriginZVisible");
                OnPropertyChanged("OriginATVisible");
                OnPropertyChanged("OriginBTVisible");
            }
        }

        /// <summary>
        /// Drive-to visibility needs only a connected manager, while the axis and focus flags need
        /// IsSameMicroscope. The chained assignment sets the four enabled properties to one value,
        /// and each setter clears its checked flag when the value is false; nothing here turns a
        /// checked flag on.
        /// </summary>
        private void UpdateState()
        {
            this.DriveToIsVisible = this.activeMicroscopeManager != null && this.activeMicroscopeManager.IsConnected;
            this.DriveToCommand.RaiseCanExecuteChanged();

            bool isSameMicroscope = this.IsSameMicroscope;
            this.FocusIsEnabled = this.OriginZIsEnabled = this.OriginBTIsEnabled = this.OriginATIsEnabled = isSameMicroscope;

        }

        /// <summary>
        /// False when there is no manager, it is disconnected, or the layer has no microscope data.
        /// If any of model, version or computer name is missing from the data, only the plugin
        /// GUIDs are compared; otherwise model and version must match the manager and the computer
        /// name must equal this machine's name. Example: data with model, version and computer name
        /// "LAB1", read on machine "LAB2", gives false even when model and version match.
        /// </summary>
        private bool IsSameMicroscope
        {
            get
            {
                if ((this.activeMicroscopeManager != null) && (this.activeMicroscopeManager.IsConnected)
                    && (this.MicroscopeData != null))
                {
                    if (string.IsNullOrEmpty(this.MicroscopeData.MicroscopeModel)
                        || (this.MicroscopeData.MicroscopeVersion == null)
                        || string.IsNullOrEmpty(this.MicroscopeData.ComputerName))
                    {
                        return this.activeMicroscopeManager.PluginGuid == this.MicroscopeData.PluginGuid;
                    }
                    else
                    {
                        return this.activeMicroscopeManager.MicroscopeModel == this.MicroscopeData.MicroscopeModel
                            && this.activeMicroscopeManager.MicroscopeVersion == this.MicroscopeData.MicroscopeVersion
                            && ((this.MicroscopeData.ComputerName == Environment.MachineName));
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        public IAnnotationLayer AnnotationLayer
        {
            get { return this.annotationLayer; }
            // The handler moves from the old layer to the new one so only the current layer's
            // events reach this view model.
            set
            {
                if (this.annotationLayer != value)
                {
                    if (this.annotationLayer != null)
                    {
                        this.annotationLayer.PropertyChanged -= this.annotationLayer_PropertyChanged;
                    }

                    this.annotationLayer = value;

                    if (this.annotationLayer != null)
                    {
                        this.annotationLayer.PropertyChanged += this.annotationLayer_PropertyChanged;
                    }

                    // Recomputes the enabled flags for the new layer before the checked flags are
                    // set below.
                    this.UpdateState();
                    
                    bool isSameMicroscope = this.IsSameMicroscope;
                    // Choosing a layer resets every checked flag: on when the layer came from this
                    // microscope, off otherwise, so choices made on the previous layer do not
                    // carry over.
                    this.FocusChecked = this.OriginZChecked = this.OriginBTChecked = this.OriginATChecked = isSameMicroscope;

                    // Every value derived from the layer is re-raised, since all of them may
                    // change with it.
                    OnPropertyChanged("AnnotationLayer");
                    OnPropertyChanged("IsVisible");
                    OnPropertyChanged("SourceSystem");
                    OnPropertyChanged("Focus");
                    OnPropertyChanged("OriginZ");
                    OnPropertyChanged("OriginAT");
                    OnPropertyChanged("OriginBT");
                    OnPropertyChanged("FocusVisible");
                    OnPropertyChanged("OriginZVisible");
                    OnPropertyChanged("OriginATVisible");
                    OnPropertyChanged("OriginBTVisible");
                }
            }
        }

        /// <summary>
        /// Null when there is no layer or the layer carries no microscope data.
        /// </summary>
        private IAnnotationLayerMicroscopeData MicroscopeData
        {
            get { return this.annotationLayer?.MicroscopeData; }
        }

        public bool IsVisible
        {
            get { return true; }
        }

        /// <summary>
        /// Prefers the microscope model and falls back to the computer name, which is returned as
        /// stored even if empty; "N/A" only when there is no microscope data.
        /// </summary>
        public string SourceSystem
        {
            get
            {
                if (this.MicroscopeData != null)
                {
                    return string.IsNullOrEmpty(this.MicroscopeData.MicroscopeModel)
                        ? this.MicroscopeData.ComputerName
                        : this.MicroscopeData.MicroscopeModel;
                }
                else
                {
                    return "N/A";
                }
            }
        }

        // Focus

        public bool FocusVisible
        {
            get { return this.MicroscopeData == null ? false : this.MicroscopeData.Focus.HasValue; }
        }

        /// <summary>
        /// Converts the stored base-type length to the Rendario type; null when there is no data or
        /// no focus value.
        /// </summary>
        public Rendario.Types.Length Focus
        {
            get
            {
                if (this.MicroscopeData != null)
                {
                    if (this.MicroscopeData.Focus.HasValue)
                    {
                        return Maps.Common.Extensions.BaseTypesConversions.ToRendarioType(this.MicroscopeData.Focus.Value);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Turning this off also unchecks focus, so a disabled focus can never be applied by
        /// DriveTo; turning it on leaves the checked flag as it was.
        /// </summary>
        public bool FocusIsEnabled
        {
            get { return this.focusIsEnabled; }
            private set {
                if (this.focusIsEnabled != value)
                {
                    this.focusIsEnabled = value;
                    if (!value)
                    {
                        this.FocusChecked = false;
                    }
                    OnPropertyChanged("FocusIsEnabled");
                }
            }
        }

        public bool FocusChecked
        {
            get { return this.focusChecked; }
            set
            {
                if (this.focusChecked != value)
                {
                    this.focusChecked = value;
                    OnPropertyChanged("FocusChecked");
                }
            }
        }

        // OriginZ

        public bool OriginZVisible
        {
            // Unlike AT and BT, Z counts as visible only when it is present and also differs from
            // Length.Empty, so a stored Empty Z is hidden even though OriginZ still converts and
            // returns it.
            get
            {
                if (this.annotationLayer != null)
                {
                    if (this.annotationLayer.Origin.Z.HasValue)
                    {
                        return this.annotationLayer.Origin.Z.Value != Rendario.Applications.Perseus.Base.Types.Length.Empty;
                    }
                }
                return false;
            }
        } 

        /// <summary>
        /// Same pattern as FocusIsEnabled: clearing the flag passes false on to OriginZChecked.
        /// </summary>
        public bool OriginZIsEnabled
        {
            get { return this.originZIsEnabled; }
            private set
            {
                
                if (this.originZIsEnabled != value)
                {
                    this.originZIsEnabled = value;
                    if (!value)
                    {
                        this.OriginZChecked = value;
                    }
                    OnPropertyChanged("OriginZIsEnabled");
                }
            }
        }

        public Rendario.Types.Length OriginZ
        {
            get
            {
                if (this.annotationLayer != null)
                {
                    if (this.annotationLayer.Origin.Z.HasValue)
                    {
                        return Maps.Common.Extensions.BaseTypesConversions.ToRendarioType(this.annotationLayer.Origin.Z.Value);
                    }
                }
                return null;
            }
        }

        public bool OriginZChecked
        {
            get { return this.originZChecked; }
            set
            {
                if (this.originZChecked != value)
                {
                    this.originZChecked = value;
                    OnPropertyChanged("OriginZChecked");
                }
            }
        }

        // Origin AT

        public bool OriginATVisible
        {
            // Visible whenever AT has a value; no Empty comparison is made here.
            get { return this.annotationLayer == null ? false : this.annotationLayer.Origin.AT.HasValue; }
        }

        /// <summary>
        /// Clearing this flag also clears OriginATChecked.
        /// </summary>
        public bool OriginATIsEnabled
        {
            get { return this.originATIsEnabled; }
            private set
            {
                
                if (this.originATIsEnabled != value)
                {
                    this.originATIsEnabled = value;
                    if (!value)
                    {
                        this.OriginATChecked = value;
                    }
                    OnPropertyChanged("OriginATIsEnabled");
                }
            }
        }

        public Rendario.Types.Angle OriginAT
        {
            get
            {
                if(this.annotationLayer !=null)
                {
                    if (this.annotationLayer.Origin.AT.HasValue)
                    {
                        return Maps.Common.Extensions.BaseTypesConversions.ToRendarioType(this.annotationLayer.Origin.AT.Value);
                    }
                }
                return null;
            }
        }

        public bool OriginATChecked
        {
            get { return this.originATChecked; }
            set
            {
                if (this.originATChecked != value)
                {
                    this.originATChecked = value;
                    OnPropertyChanged("OriginATChecked");
                }
            }
        }

        // Origin BT

        public bool OriginBTVisible
        {
            // Visible whenever BT has a value.
            get { return this.annotationLayer == null ? false : this.annotationLayer.Origin.BT.HasValue; }
        }

        /// <summary>
        /// Clearing this flag also clears OriginBTChecked.
        /// </summary>
        public bool OriginBTIsEnabled
        {
            get { return this.originBTIsEnabled; }
            private set
            {
                if (this.originBTIsEnabled != value)
                {
                    this.originBTIsEnabled = value;
                    if (!value)
                    {
                        this.OriginBTChecked = value;
                    }
                    OnPropertyChanged("OriginBTIsEnabled");
                }
            }
        }

        public bool OriginBTChecked
        {
            get { return this.originBTChecked; }
            set
            {
                if (this.originBTChecked != value)
                {
                    this.originBTChecked = value;
                    OnPropertyChanged("OriginBTChecked");
                }
            }
        }

        public Rendario.Types.Angle OriginBT
        {
            get
            {
                if (this.annotationLayer != null)
                {
                    if (this.annotationLayer.Origin.BT.HasValue)
                    {
                        return Maps.Common.Extensions.BaseTypesConversions.ToRendarioType(this.annotationLayer.Origin.BT.Value);
                    }
                }
                return null;
            }
        }

        // Drive To

        public IMapsCommand DriveToCommand { get; }

        /// <summary>
        /// Needs a connected manager, a layer and an unlocked system; it does not require
        /// IsSameMicroscope, so a layer from another microscope can still be driven to with only X
        /// and Y.
        /// </summary>
        private bool IsDriveToCommandEnabled()
        {
            return this.DriveToIsVisible && this.annotationLayer != null && !systemLockService.IsLocked;
        }

        public bool DriveToIsVisible
        {
            get
            {
                return this.driveToIsVisible;
            }

            private set
            {
                if (this.driveToIsVisible != value)
                {
                    this.driveToIsVisible = value;
                    OnPropertyChanged("DriveToIsVisible");
                }
            }
        }

        /// <summary>
        /// Turns the layer origin into a stage target: X and Y go through the layer transform and,
        /// on stages that rotate, an extra rotation; Z, AT and BT are copied only when checked.
        /// Focus is applied before the move starts.
        /// </summary>
        private async void DriveTo()
        {
            // X and Y are read with .Value, so both must be set on the origin; their meters form
            // the single point.
            System.Windows.Point[] points = new[] { new System.Windows.Point(this.annotationLayer.Origin.X.Value.Meters, this.annotationLayer.Origin.Y.Value.Meters) };

            // The layer's Transform is applied to the array, whose first element then supplies the
            // target X and Y.
            this.annotationLayer.Transform.Transform(points);
            // A new WPF Matrix is the identity, so without a rotating stage the point passes
            // through unchanged.
            System.Windows.Media.Matrix m = new System.Windows.Media.Matrix();

            if ((this.activeMicroscopeManager != null) && this.activeMicroscopeManager.CanRotateStage)
            {
                // The current stage rotation is read with .Value, so a rotating stage must report
                // R.
                double currentStageAngleDegrees = this.activeMicroscopeManager.CurrentStagePosition.R.Value.Degrees;
                double overlayAngle = 0.0;
                if (annotationLayer.Origin.R.HasValue)
                {
                    overlayAngle = annotationLayer.Origin.R.Value.Degrees;
                }
                // Rotates about the coordinate origin by the difference between the layer angle
                // and the stage angle; for example a layer at 30 degrees and a stage at 10 degrees
                // rotate the point by 20 degrees. A missing layer R counts as 0.
                m.Rotate(overlayAngle - currentStageAngleDegrees);
                m.Transform(points);
            }

            Position position = this.annotationLayer.Origin;
            // Arguments follow X, Y, Z, R, AT, BT; the R slot is always null, and Z, AT and BT are
            // null unless their checked flag is on.
            Position targetPosition = new Position(Length.FromMeters(points[0].X), Length.FromMeters(points[0].Y),
                this.OriginZChecked ? position.Z : null,
                null,
                this.OriginATChecked ? position.AT : null,
                this.OriginBTChecked ? position.BT : null);

            // FocusVisible guarantees MicroscopeData is non-null before Focus is read from it.
            Length? focus = null;
            if (this.FocusVisible && this.FocusChecked)
            {
                focus = this.MicroscopeData.Focus;
            }

            if(focus.HasValue)
            {
                this.microscopeFocus.SetCurrentFocus(this, focus.Value);
            }

            // Only the move is guarded: a failure is logged and shown as a warning dialog with the
            // exception message, while errors in the steps above are not caught here.
            try
            {
                await this.activeMicroscopeManager.MoveToAsync(this, targetPosition);
            }
            catch (Exception ex)
            {
                string errorMessage = "Error while moving the stage";
                Log.Error(this, errorMessage, ex);
                this.dialogService.ShowMessage(errorMessage, ex.Message, buttonPreset: Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.OK, icon: Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Warning);
            }
            
        }

        /// <summary>
        /// Unsubscribes from all three sources; the current layer is enough, since the
        /// AnnotationLayer setter already detached from any earlier one.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.AnnotationLayer != null)
                {
                    this.AnnotationLayer.PropertyChanged -= annotationLayer_PropertyChanged;
                }
                this.systemLockService.IsLockedChanged -= SystemLockService_IsLockedChanged;
                if (this.activeMicroscopeManager != null)
                {
                    this.activeMicroscopeManager.IsConnectedChanged -= ActiveMicroscopeManager_IsConnectedChanged;
                }
            }

            base.OnDispose(disposing);
        }
    }
}
