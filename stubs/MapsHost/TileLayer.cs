// Stand-in for a tile layer of the MAPS application: a grid of tiles that resizes, keeps which tiles were
// acquired and tells what changed. It records the grid mask applied to it but does not mask tiles.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace MapsHost
{
    public class TileLayer : ITileLayer
    {
        private readonly HashSet<Point> acquiredTiles = new HashSet<Point>();
        private string displayName;
        private LengthValue tileHfw;
        private double horizontalOverlap;
        private double verticalOverlap;
        private PositionValue origin;
        private AngleValue scanRotation;
        private bool suspendTileUpdates;
        private bool tilesChanged;

        public TileLayer(string displayName, uint columns, uint rows, int tilePixelWidth, int tilePixelHeight, LengthValue tileHfw, double overlap)
        {
            this.displayName = displayName;
            Columns = columns;
            Rows = rows;
            TilePixelWidth = tilePixelWidth;
            TilePixelHeight = tilePixelHeight;
            this.tileHfw = tileHfw;
            horizontalOverlap = overlap;
            verticalOverlap = overlap;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName
        {
            get => displayName;
            set
            {
                displayName = value;
                Raise(nameof(DisplayName));
            }
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public LayerPermission Permissions { get; set; } = LayerPermission.Rename;

        public uint Rows { get; private set; }

        public uint Columns { get; private set; }

        public LengthValue TileHfw
        {
            get => tileHfw;
            set
            {
                tileHfw = value;
                Raise(nameof(TileHfw), nameof(TotalHfw));
            }
        }

        public LengthValue TotalHfw => StagePositioning.GetTotalSize(Columns, tileHfw.ToRendarioType(), horizontalOverlap.ToRendarioType()).ToBaseType().ToPluginType();

        public int TilePixelWidth { get; private set; }

        public int TilePixelHeight { get; private set; }

        public double HorizontalOverlap
        {
            get => horizontalOverlap;
            set
            {
                horizontalOverlap = value;
                Raise(nameof(HorizontalOverlap), nameof(TotalHfw));
            }
        }

        public double VerticalOverlap
        {
            get => verticalOverlap;
            set
            {
                verticalOverlap = value;
                Raise(nameof(VerticalOverlap));
            }
        }

        public PositionValue Origin
        {
            get => origin;
            set
            {
                origin = value;
                Raise(nameof(Origin));
            }
        }

        public AngleValue ScanRotation
        {
            get => scanRotation;
            set
            {
                scanRotation = value;
                Raise(nameof(ScanRotation));
            }
        }

        public bool HasAcquiredTiles => acquiredTiles.Count > 0;

        public ScanResolution ScanResolution => new ScanResolution(TilePixelWidth, TilePixelHeight);

        public PixelFormat PixelFormat => PixelFormat.Format8bppIndexed;

        public IReadOnlyCollection<Point> Tiles => Enumerable.Range(0, (int)Columns)
            .SelectMany(column => Enumerable.Range(0, (int)Rows).Select(row => new Point(column, row)))
            .ToList();

        public bool IsReadonly => false;

        public TimeSpan? ElapsedAcquisitionTime => null;

        /// <summary>
        /// Sets whether tile changes are told at once or once the updates are no longer suspended
        /// </summary>
        public bool SuspendTileUpdates
        {
            set
            {
                suspendTileUpdates = value;
                if (!value && tilesChanged)
                {
                    tilesChanged = false;
                    Raise(nameof(Tiles));
                }
            }
        }

        public bool AutoHistogramEqualization { get; set; }

        /// <summary>
        /// Gets the grid layer that the grid detection service applied as mask
        /// </summary>
        public ITileLayer GridMask { get; internal set; }

        public void SetScanResolution(int width, int height)
        {
            TilePixelWidth = width;
            TilePixelHeight = height;
            Raise(nameof(ScanResolution));
        }

        public void ResizeWithMask(uint columns, uint rows)
        {
            Columns = columns;
            Rows = rows;
            acquiredTiles.RemoveWhere(tile => tile.X >= columns || tile.Y >= rows);
            Raise(nameof(Columns), nameof(Rows), nameof(TotalHfw));
            TilesChanged();
        }

        /// <summary>
        /// Marks a tile as acquired, as an acquisition does
        /// </summary>
        public void Acquire(int column, int row)
        {
            acquiredTiles.Add(new Point(column, row));
            Raise(nameof(HasAcquiredTiles));
            TilesChanged();
        }

        public void TryRefreshGridMask()
        {
        }

        public int CountTilesToAcquire() => CountTiles() - CountAcquiredTiles();

        public int CountAcquiredTiles() => acquiredTiles.Count;

        public int CountTiles() => (int)(Columns * Rows);

        private void TilesChanged()
        {
            if (suspendTileUpdates)
            {
                tilesChanged = true;
            }
            else
            {
                Raise(nameof(Tiles));
            }
        }

        private void Raise(params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
