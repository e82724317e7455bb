// Stand-ins for the microscope and the viewer of the MAPS application: they keep what they are told,
// and nothing moves or is drawn. The microscope is not connected until its caller connects it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace MapsHost
{
    public class MicroscopeManager : IMicroscopeManager
    {
        public bool IsConnected { get; private set; }

        public Guid PluginGuid { get; } = Guid.NewGuid();

        public string MicroscopeModel { get; set; }

        public string MicroscopeVersion { get; set; }

        public bool CanRotateStage { get; set; }

        public Position CurrentStagePosition { get; set; }

        public event EventHandler IsConnectedChanged;

        public void Connect()
        {
            IsConnected = true;
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Moves the stage at once; the axes that the target leaves out keep their position.
        /// </summary>
        public Task MoveToAsync(object sender, Position target)
        {
            Position current = CurrentStagePosition;
            CurrentStagePosition = new Position(target.X ?? current.X, target.Y ?? current.Y, target.Z ?? current.Z,
                target.R ?? current.R, target.AT ?? current.AT, target.BT ?? current.BT);
            return Task.CompletedTask;
        }

        public void ApplyTileSetDefinition(object sender, ITileLayer layer)
        {
        }

        public void ApplyMicroscopeSettings(ITileLayer layer)
        {
        }
    }

    /// <summary>
    /// Keeps the ellipses and labels it made until they are destroyed.
    /// </summary>
    public class ViewerObjectsService : IViewerObjectsService
    {
        public List<IEllipseViewerObject> Ellipses { get; } = new List<IEllipseViewerObject>();

        public List<ILabelViewerObject> Labels { get; } = new List<ILabelViewerObject>();

        public IEllipseViewerObject CreateEllipseOnTop(ILayer parent)
        {
            var ellipse = new EllipseViewerObject();
            Ellipses.Add(ellipse);
            return ellipse;
        }

        public ILabelViewerObject CreateLabelOnTop(ILayer parent)
        {
            var label = new LabelViewerObject();
            Labels.Add(label);
            return label;
        }

        public void DestroyEllipse(IEllipseViewerObject ellipse) => Ellipses.Remove(ellipse);

        public void DestroyLabel(ILabelViewerObject label) => Labels.Remove(label);

        private class EllipseViewerObject : IEllipseViewerObject
        {
            public PointD Position { get; set; }

            public Pen Pen { get; set; }

            public double ScreenWidth { get; set; }

            public double ScreenHeight { get; set; }

            public bool Visible { get; set; }

            public bool StickWithParent { get; set; }
        }

        private class LabelViewerObject : ILabelViewerObject
        {
            public PointD Position { get; set; }

            public Point ScreenDisplacement { get; set; }

            public Font Font { get; set; }

            public Brush Brush { get; set; }

            public string Text { get; set; }

            public bool Visible { get; set; }

            public bool StickWithParent { get; set; }
        }
    }

    /// <summary>
    /// The working distance interpolation points that the acquisition hands to the tile set editor.
    /// </summary>
    public class WdInterpolationData : IWdInterpolationData
    {
        public PointD? Point1Position { get; set; }

        public PointD? Point2Position { get; set; }

        public PointD? Point3Position { get; set; }
    }
}
