// Stand-in for the MAPS plug-in API (Maps.Plugins.Interfaces): the interfaces that the application implements
// and hands to the view models, with the members that the view models use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Input;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IViewModel
    {
    }

    public interface IServiceLocator
    {
        T GetService<T>();
    }

    public interface IMapsCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }

    public interface IMapsAsyncCommand : ICommand
    {
    }

    public enum ApplySettingsResult
    {
        Success,
        Failed
    }

    [Flags]
    public enum LayerPermission
    {
        Rename = 1
    }

    public interface ILayer : INotifyPropertyChanged
    {
        string DisplayName { get; set; }

        Guid Guid { get; }

        LayerPermission Permissions { get; }
    }

    public interface ITileLayer : ILayer
    {
        uint Rows { get; }

        uint Columns { get; }

        LengthValue TileHfw { get; set; }

        LengthValue TotalHfw { get; }

        int TilePixelWidth { get; }

        int TilePixelHeight { get; }

        /// <summary>
        /// Gets or sets the horizontal overlap as a fraction (0..1)
        /// </summary>
        double HorizontalOverlap { get; set; }

        /// <summary>
        /// Gets or sets the vertical overlap as a fraction (0..1)
        /// </summary>
        double VerticalOverlap { get; set; }

        PositionValue Origin { get; set; }

        AngleValue ScanRotation { get; set; }

        bool HasAcquiredTiles { get; }

        ScanResolution ScanResolution { get; }

        PixelFormat PixelFormat { get; }

        /// <summary>
        /// Gets the column and row of each tile
        /// </summary>
        IReadOnlyCollection<Point> Tiles { get; }

        bool IsReadonly { get; }

        TimeSpan? ElapsedAcquisitionTime { get; }

        bool SuspendTileUpdates { set; }

        bool AutoHistogramEqualization { get; set; }

        void SetScanResolution(int width, int height);

        void ResizeWithMask(uint columns, uint rows);

        void TryRefreshGridMask();

        int CountTilesToAcquire();

        int CountAcquiredTiles();

        int CountTiles();
    }

    public interface ITileLayerLimits : INotifyPropertyChanged
    {
        LengthValue TileHfwMin { get; }

        LengthValue TileHfwMax { get; }

        LengthValue OriginMin { get; }

        LengthValue OriginMax { get; }

        LengthValue OriginZMin { get; }

        LengthValue OriginZMax { get; }

        AngleValue OriginRMin { get; }

        AngleValue OriginRMax { get; }

        AngleValue OriginTiltMin { get; }

        AngleValue OriginTiltMax { get; }

        uint ColumnsMin { get; }

        uint ColumnsMax { get; }

        uint RowsMin { get; }

        uint RowsMax { get; }

        uint TilesMax { get; }

        /// <summary>
        /// Gets the smallest overlap as a fraction (0..1)
        /// </summary>
        double OverlapMin { get; }

        /// <summary>
        /// Gets the largest overlap as a fraction (0..1)
        /// </summary>
        double OverlapMax { get; }

        event EventHandler ColumnsLimitsChanged;

        event EventHandler RowsLimitsChanged;
    }

    public interface IAnnotationLayer : ILayer
    {
        IAnnotationLayerMicroscopeData MicroscopeData { get; }

        Position Origin { get; set; }

        System.Windows.Media.Matrix Transform { get; }

        string Notes { get; set; }

        Length Width { get; set; }

        Length Height { get; set; }

        bool IsArea { get; }

        bool IsEllipse { get; set; }

        double FillOpacity { get; set; }

        Color Color { get; set; }
    }

    public interface IAnnotationLayerMicroscopeData
    {
        string MicroscopeModel { get; }

        string MicroscopeVersion { get; }

        string ComputerName { get; }

        Guid PluginGuid { get; }

        Length? Focus { get; }
    }

    public interface IMicroscopeManager
    {
        bool IsConnected { get; }

        Guid PluginGuid { get; }

        string MicroscopeModel { get; }

        string MicroscopeVersion { get; }

        bool CanRotateStage { get; }

        Position CurrentStagePosition { get; }

        event EventHandler IsConnectedChanged;

        Task MoveToAsync(object sender, Position target);

        void ApplyTileSetDefinition(object sender, ITileLayer layer);

        void ApplyMicroscopeSettings(ITileLayer layer);
    }

    public interface IMicroscopeFocus
    {
        void SetCurrentFocus(object sender, Length focus);
    }

    public interface IHistogram
    {
        long NumValues { get; }

        double MinPixelIntensity { get; }

        double MaxPixelIntensity { get; }

        int NumBins { get; }

        long[] Bins { get; }

        double GetPixelMin(double tailPercent);

        double GetPixelMax(double whiteTailPercent, double blackTailPercent = 0);
    }

    public interface IGridMaskParameters
    {
        Guid? MaskSelected { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Controls
{
    public interface IMetadataTabViewModel
    {
    }

    public interface IAction : INotifyPropertyChanged
    {
    }

    public interface IPostProcessingAction : IAction
    {
    }
}

namespace Maps.Plugins.Interfaces.Eds
{
    using System.Windows.Media;

    public interface IEdsPerformEdsAcquisitionChoice
    {
        bool IsEnabled { get; set; }
    }

    public interface IEdsRelativeResolutionChoice
    {
        IEnumerable<string> EdsResolutions { get; }

        string SelectedEdsResolutionOption { get; set; }

        event EventHandler EdsResolutionsChanged;
    }

    public interface IEdsTargetElements
    {
        List<string> GetElements();

        Dictionary<string, Color> GetElementColors();

        bool TrySetElements(List<string> elements);

        bool TrySetElementsAndColors(List<string> elements, Dictionary<string, Color> colors);

        event EventHandler ElementsChanged;
    }
}

namespace Maps.Plugins.Interfaces.Workflow
{
    public enum StepPosition
    {
        First,
        Middle,
        Last
    }

    public interface IWorkflow
    {
        IEnumerable<IWorkflowStep> Steps { get; }

        IWorkflowStep CurrentStep { get; }

        event EventHandler CurrentStepChanged;

        void MoveNext();

        bool NextStepAvailable();
    }

    public interface IWorkflowArrowed
    {
        bool StepsExpanded { get; }

        event EventHandler ExpandStepsChanged;

        void GoToStep(IWorkflowArrowedStep step);

        bool CanGoToStep(IWorkflowArrowedStep step);
    }

    public interface IWorkflowStep
    {
        string Name { get; }

        bool IsCompleted { get; set; }

        bool IsLocked { get; set; }

        event EventHandler CompletedChanged;

        event EventHandler LockedChanged;
    }

    public interface IWorkflowArrowedStep : IWorkflowStep
    {
        string ArrowedStepperResourceName { get; }

        StepPosition Position { get; }
    }
}
