// Stand-in for the MAPS plug-in API's services (Maps.Plugins.Interfaces.Services): the interfaces of what the
// application hands to the view models. Mono cannot load a class that implements an interface whose methods name
// WPF types, so the two dialog members that take WPF values declare them as object and Enum.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Maps.Common;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDispatcherService
    {
        void Invoke(Delegate method, params object[] args);

        void BeginInvoke(Delegate method, params object[] args);
    }

    public interface ILayersManagerService
    {
        ILayer FindLayer(Guid guid);

        ITileLayerManager GetTileLayerManager(ITileLayer layer);
    }

    public interface ITileLayerManager
    {
        Task<DataSizeEstimate> EstimateDataSizeAsync(ITileLayer layer, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The data size of a tile layer, in bytes
    /// </summary>
    public class DataSizeEstimate
    {
        public DataSizeEstimate(long total, long acquired)
        {
            Total = total;
            Acquired = acquired;
        }

        public long Total { get; }

        public long Acquired { get; }
    }

    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    public interface ILayerLock
    {
        bool IsLocked { get; }

        event EventHandler<LockChangedEventArgs> IsLockedChanged;

        IDisposable WaitForExclusiveLock(TimeSpan timeout);
    }

    public interface ISystemLockService
    {
        bool IsLocked { get; }

        event EventHandler IsLockedChanged;
    }

    public interface ILayoutService
    {
        bool TilesXYLocked { get; set; }

        bool TileHFWLocked { get; set; }

        bool TotalHFWLocked { get; set; }
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
    }

    public interface IApplicationService
    {
        /// <summary>
        /// Gets the free space, in bytes, of the drive that holds the data
        /// </summary>
        long GetAvailableDiskSpace();
    }

    public interface IGridDetectionService
    {
        IList<ITileLayer> GetGridTileLayers();

        Task ApplyGridMaskAsync(ITileLayer layer, ITileLayer mask);
    }

    public interface IHistogramService
    {
        IHistogram CreateHistogram(BitmapSource image);
    }

    public interface IViewerObjectsService
    {
        IEllipseViewerObject CreateEllipseOnTop(ILayer parent);

        ILabelViewerObject CreateLabelOnTop(ILayer parent);

        void DestroyEllipse(IEllipseViewerObject ellipse);

        void DestroyLabel(ILabelViewerObject label);
    }

    public interface IEllipseViewerObject
    {
        PointD Position { get; set; }

        Pen Pen { get; set; }

        double ScreenWidth { get; set; }

        double ScreenHeight { get; set; }

        bool Visible { get; set; }

        bool StickWithParent { get; set; }
    }

    public interface ILabelViewerObject
    {
        PointD Position { get; set; }

        Point ScreenDisplacement { get; set; }

        Font Font { get; set; }

        Brush Brush { get; set; }

        string Text { get; set; }

        bool Visible { get; set; }

        bool StickWithParent { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Services.ViewLookupService
{
    public interface IViewLookupService
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public interface IDialogService
    {
        void ShowMessage(string title, string message, ButtonPreset buttonPreset, DialogIcon icon);

        /// <param name="color">The System.Windows.Media.Color to start from</param>
        ColorPromptResult PromptForColor(object color);
    }

    public class ColorPromptResult
    {
        public Result Result { get; }

        public System.Windows.Media.Color Color { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

    public interface IDialogFactoryService
    {
        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string message);

        /// <param name="buttonsAlignment">The System.Windows.HorizontalAlignment of the buttons</param>
        ICustomContentDialog CreateCustomContentDialog(string title, object content, ButtonPreset buttonPreset, Enum buttonsAlignment, bool isResizable);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    using System.Windows.Input;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public interface ICustomContentDialog
    {
        ICommand OkCommand { get; }

        ICommand CancelCommand { get; }

        Result Result { get; }

        void AddCustomButton(string text, ICommand command, bool isPrimary, bool isCancel, bool isEnabled, string toolTip, string automationId);

        void ShowDialog();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        OK,
        OKCancel
    }

    public enum DialogIcon
    {
        Error,
        Warning,
        Exclamation
    }

    public enum Result
    {
        Ok
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    public interface IProgressDialogViewModel<T> : IDisposable
    {
        bool IsCancelVisible { set; }

        void ShowDialog();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
    }
}
