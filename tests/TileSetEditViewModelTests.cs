/*
 * Tests the tile-set editor view model against MapsHost services, a microscope manager, one tile
 * layer and its limits, all fresh for each test. Tests change the layer or the limits before
 * calling CreateEditor, which subscribes the class so that every ValidationUpdated is collected.
 * Errors are read right after an edit, but resizes and tile counts reach the layer later, so those
 * tests poll with WaitUntil. The expected HFW values follow total = tile × (1 + (n − 1) × (1 −
 * overlap)).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.ViewModels.Validation;
using MapsHost;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using ScanResolution = Rendario.Applications.Perseus.Base.Types.ScanResolution;

namespace Maps.Plugins.ViewModels.Tests
{
    public class TileSetEditViewModelTests : IHandle<ValidationUpdated>
    {
        private readonly ServiceLocator host = new ServiceLocator();
        private readonly MicroscopeManager microscope = new MicroscopeManager();
        /// <summary>
        /// 3 × 3 tiles of 1024 × 768 pixels, each 100 µm wide at 10 % overlap, give a total HFW of
        /// 100 + 2 × 90 = 280 µm.
        /// </summary>
        private readonly TileLayer layer = new TileLayer("Tile set", 3, 3, 1024, 768, new LengthValue(100e-6), 0.1);
        /// <summary>
        /// Some tests tighten these values before CreateEditor; because each test gets a new
        /// instance, the change stays within that test.
        /// </summary>
        private readonly TileLayerLimits limits = new TileLayerLimits
        {
            TileHfwMin = new LengthValue(1e-6),
            TileHfwMax = new LengthValue(1e-3),
            ColumnsMin = 1,
            ColumnsMax = 10,
            RowsMin = 1,
            RowsMax = 10,
            TilesMax = 100,
            OverlapMin = 0,
            OverlapMax = 0.5,
            OriginMin = new LengthValue(-0.05),
            OriginMax = new LengthValue(0.05),
        };
        private readonly List<ValidationUpdated> validations = new List<ValidationUpdated>();

        /// <summary>
        /// Collects every ValidationUpdated that the editor publishes, in order.
        /// </summary>
        void IHandle<ValidationUpdated>.Handle(ValidationUpdated message) => validations.Add(message);

        private TileSetEditViewModel CreateEditor()
        {
            host.EventAggregator.Subscribe(this);
            return new TileSetEditViewModel(host, microscope, layer, limits);
        }

        /// <summary>
        /// Fails the test after 10 seconds instead of hanging if the editor never applies the
        /// change.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void ColumnsChangeWithTilesXYLockedKeepsTheTileHfw()
        {
            var editor = CreateEditor();
            // With TilesXYLocked, the default, 4 columns keep the 100 µm tile, so the total grows
            // to 100 + 3 × 90 = 370 µm.
            Assert.True(editor.TilesXYLocked);

            editor.TileSetLockFieldsVm.Columns = 4;

            WaitUntil(() => layer.Columns == 4);
            Assert.Equal(3u, layer.Rows);
            Assert.Equal("0.1 mm", editor.TileHfw.ToString("0.####"));
            Assert.Equal("0.37 mm", editor.TotalHfw.ToString("0.####"));
        }

        [Fact]
        public void ColumnsChangeWithTotalHfwLockedKeepsTheTotalHfw()
        {
            var editor = CreateEditor();
            // The total stays at 280 µm, so each of the 4 columns gets 280 / 3.7 ≈ 75.6757 µm, and
            // the rows follow to 4.
            editor.TotalHFWLocked = true;

            editor.TileSetLockFieldsVm.Columns = 4;

            WaitUntil(() => layer.Columns == 4 && layer.Rows == 4);
            Assert.Equal("75.6757 µm", editor.TileHfw.ToString("0.####"));
            Assert.Equal("0.28 mm", editor.TotalHfw.ToString("0.####"));
        }

        [Fact]
        public void TotalHfwChangeWithTileHfwLockedChangesColumnsAndRows()
        {
            var editor = CreateEditor();
            // The column count becomes the smallest that reaches 500 µm: 5 columns give 460 µm and
            // 6 give 550 µm, which becomes the new total.
            editor.TileHFWLocked = true;

            editor.TileSetLockFieldsVm.TotalHfw = new Length(500, LinearUnit.Micrometers);

            WaitUntil(() => layer.Columns == 6 && layer.Rows == 6);
            Assert.Equal("0.1 mm", editor.TileHfw.ToString("0.####"));
            Assert.Equal("0.55 mm", editor.TotalHfw.ToString("0.####"));
        }

        [Fact]
        public void ColumnsPastTheLimitArePublishedAsErrorAndNotApplied()
        {
            var editor = CreateEditor();
            var columnsSeen = new List<uint>();
            layer.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(ITileLayer.Columns)) columnsSeen.Add(layer.Columns); };

            // 11 is past ColumnsMax, so one error naming both the column range and TilesMax is
            // expected. It is published once for this layer, and 11 never reaches the layer.
            editor.TileSetLockFieldsVm.Columns = 11;

            string error = Assert.Single(editor.TileSetLockFieldsVm.GetErrors("Columns"));
            Assert.Equal($"Columns number must be between 1 and 10.{Environment.NewLine}Maximum tile count is 100.", error);
            ValidationUpdated update = Assert.Single(validations);
            Assert.Equal(layer.Guid, update.LayerGuid);
            Assert.Equal(new[] { error }, update.Errors["Columns"]);

            // A valid value then applies, and the last ValidationUpdated carries no errors, which
            // clears the earlier one.
            editor.TileSetLockFieldsVm.Columns = 5;

            WaitUntil(() => layer.Columns == 5);
            Assert.DoesNotContain(11u, columnsSeen.ToArray());
            Assert.Empty(validations.Last().Errors);
        }

        [Fact]
        public void ColumnsThatMakeTheTileHfwTooSmallAreRefusedWhenTotalHfwIsLocked()
        {
            limits.TileHfwMin = new LengthValue(50e-6);
            var editor = CreateEditor();
            editor.TotalHFWLocked = true;

            // 7 columns would split the locked 280 µm into tiles of 280 / (1 + 6 × 0.9) = 43.75
            // µm, under the 50 µm minimum.
            editor.TileSetLockFieldsVm.Columns = 7;

            Assert.Equal("This value would result in unsupported Tile HFW of 43.75 µm. HFW must be between 50 µm and 1 mm.",
                Assert.Single(editor.TileSetLockFieldsVm.GetErrors("Columns")));
        }

        [Fact]
        public void TileHfwWithTotalHfwLockedCountsColumnsWithTheHorizontalOverlap()
        {
            limits.TilesMax = 60;
            layer.VerticalOverlap = 0.5;
            var editor = CreateEditor();
            editor.TotalHFWLocked = true;

            // 7 columns at 10 % overlap and 7 rows at 50 % cover the locked total: 49 tiles
            editor.TileSetLockFieldsVm.TileHfw = new Length(50, LinearUnit.Micrometers);

            // 7 columns reach the locked 280 µm (50 × 6.4 = 320 µm, while 6 give only 275 µm).
            // Counted with the vertical 50 %, 11 columns would be needed, and 77 tiles would break
            // the limit of 60.
            Assert.Empty(editor.TileSetLockFieldsVm.GetErrors("TileHfw"));
        }

        [Fact]
        public void AFailedResizeIsShownAndTheQueuedOneStillRuns()
        {
            var editor = CreateEditor();
            var firstResizeQueued = new ManualResetEventSlim();
            // The handler blocks the resize to 4 columns until the edit to 5 has been made, then
            // throws. The test reaches Set only because that resize runs off the test's thread.
            layer.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ITileLayer.Columns) && layer.Columns == 4)
                {
                    firstResizeQueued.Wait();
                    throw new InvalidOperationException("Viewer not ready");
                }
            };

            editor.TileSetLockFieldsVm.Columns = 4;
            editor.TileSetLockFieldsVm.Columns = 5;
            firstResizeQueued.Set();

            // The failure shows as one error message, and the queued resize still brings the layer
            // to 5 columns.
            WaitUntil(() => layer.Columns == 5);
            Assert.Equal("[Error] Error: Error applying mask.", Assert.Single(host.Dialogs.Messages));
        }

        [Fact]
        public void ChangingTheLayerShowsItsOverlap()
        {
            var editor = CreateEditor();

            // The new layer's single overlap argument appears as 25 % in both directions.
            editor.CurrentLayer = new TileLayer("Other", 2, 2, 1024, 768, new LengthValue(100e-6), 0.25);

            Assert.Equal(0.25, editor.OverlapHorizontal.ToDouble(), 10);
            Assert.Equal(0.25, editor.OverlapVertical.ToDouble(), 10);
        }

        [Fact]
        public void ValuesOutsideTheLimitsGiveErrors()
        {
            var editor = CreateEditor();

            // The 0.91 mm upper bound matches ten columns (ColumnsMax) of the current tiles: 100 ×
            // (1 + 9 × 0.9) = 910 µm.
            editor.TileSetLockFieldsVm.TotalHfw = new Length(2, LinearUnit.Millimeters);
            editor.OverlapHorizontal = new Percentage(60);
            editor.OriginX = new Length(200, LinearUnit.Millimeters);

            Assert.StartsWith("Total HFW must be a value between 1 µm and 0.91 mm.", Assert.Single(editor.TileSetLockFieldsVm.GetErrors("TotalHfw")));
            Assert.Equal("The overlap must be between 0 % and 50 %.", Assert.Single(editor.GetErrors("OverlapHorizontal")));
            Assert.Equal(0.1, layer.HorizontalOverlap);
            Assert.Equal("Origin value must be between -50 mm and 50 mm", Assert.Single(editor.GetErrors("OriginX")));
        }

        [Fact]
        public void OverlapInPixelsGivesThePercentage()
        {
            var editor = CreateEditor();

            // 205 / 1024 ≈ 0.2002, yet exactly 0.2 is expected, so the percentage is rounded;
            // reading back, 0.2 × 1024 = 204.8 becomes 205 pixels.
            editor.OverlapHorizontalPixels = 205;

            Assert.Equal(0.2, editor.OverlapHorizontal.ToDouble(), 10);
            Assert.Equal(0.2, layer.HorizontalOverlap, 10);
            Assert.Equal(205, editor.OverlapHorizontalPixels);
        }

        [Fact]
        public void UseStageZTakesTheStageZOrTenMillimetres()
        {
            var editor = CreateEditor();

            // With no connected microscope, the editor takes 10 mm; turning UseStageZ off then
            // clears Z on the layer's origin as well.
            editor.UseStageZ = true;
            Assert.Equal(new Length(10, LinearUnit.Millimeters), editor.OriginZ);

            editor.UseStageZ = false;
            Assert.Null(editor.OriginZ);
            Assert.Null(layer.Origin.Z);

            // Once the microscope is connected, the stage's 12 mm Z is written to the layer's
            // origin.
            microscope.CurrentStagePosition = new Position(null, null, BaseLength.FromMeters(0.012), null, null, null);
            microscope.Connect();
            editor.UseStageZ = true;
            Assert.Equal(0.012, layer.Origin.Z.Value.Meters);
        }

        [Fact]
        public void ScanResolutionReachesTheLayerAndThePixelSize()
        {
            var editor = CreateEditor();

            editor.ScanResolution = new ScanResolution(2048, 1536);

            Assert.Equal(2048, layer.TilePixelWidth);
            Assert.Equal(1536, layer.TilePixelHeight);
            // The pixel size is the tile HFW over the pixel width, 100 µm / 2048 ≈ 48.8 nm; Length
            // compares SI values exactly.
            Assert.Equal(new Length(100, LinearUnit.Micrometers) / 2048, editor.PixelSize);
        }

        [Fact]
        public void AfterTheDebounceTheTileCountsAndDiskSpaceAreUpdated()
        {
            // One tile is acquired before the editor exists, so the 4 × 3 = 12 tiles later split
            // into 11 to acquire and 1 acquired.
            layer.Acquire(0, 0);
            var editor = CreateEditor();

            editor.TileSetLockFieldsVm.Columns = 4;

            // The estimates count one byte per pixel: 12 × 1024 × 768 bytes in all, and 11 × 1024
            // × 768 still needed.
            WaitUntil(() => editor.TotalTiles == 12 && editor.DiskSpaceNeeded.TotalSpaceNeeded == 12L * 1024 * 768);
            Assert.Equal(11, editor.TilesToAcquire);
            Assert.Equal(1, editor.TilesAcquired);
            Assert.Equal(11L * 1024 * 768, editor.DiskSpaceNeeded.SpaceNeeded);
            Assert.False(editor.DiskSpaceNeeded.NotEnoughSpace);

            // Each tile becomes 2^40 bytes, 12 × 2^40 in all, so the host's free space no longer
            // suffices.
            editor.ScanResolution = new ScanResolution(1 << 20, 1 << 20);

            WaitUntil(() => editor.DiskSpaceNeeded.TotalSpaceNeeded == 12L << 40);
            Assert.True(editor.DiskSpaceNeeded.NotEnoughSpace);
        }

        [Fact]
        public void WithTheLicenceRefusedNothingCanBeEdited()
        {
            microscope.Connect();
            var editor = CreateEditor();

            layer.SetScanResolution(1024, 768);

            // Waiting for the 3 × 3 count of 9 makes sure an update has reached the editor before
            // the flags are read.
            WaitUntil(() => editor.TotalTiles == 9);
            Assert.True(editor.IsEditable);
            Assert.False(editor.EditingEnabled);
            Assert.False(editor.CanEditAcquisitionParameters);
            Assert.False(editor.CanEditDisplayName);
            Assert.False(editor.FromMicroscopeCommand.CanExecute(null));
            Assert.False(editor.ToMicroscopeCommand.CanExecute(null));
        }

        [Fact]
        public void RenamingTakesTheLayerLock()
        {
            var editor = CreateEditor();

            editor.DisplayName = "Renamed";
            Assert.Equal("Renamed", layer.DisplayName);

            // TimeSpan.Zero takes the lock without waiting. While the test holds it, the rename
            // throws TimeoutException from the setter and the name stays unchanged.
            using (host.LayerLocks[layer.Guid].WaitForExclusiveLock(TimeSpan.Zero))
            {
                Assert.Throws<TimeoutException>(() => editor.DisplayName = "Taken");
            }
            Assert.Equal("Renamed", layer.DisplayName);
        }

        /// <summary>
        /// Calls ShowWDInterpolation and HideWDInterpolation from a derived class so that the test
        /// can reach them.
        /// </summary>
        private class FocusEditor : TileSetEditViewModel
        {
            public FocusEditor(IServiceLocator services, IMicroscopeManager microscope, ITileLayer layer, ITileLayerLimits limits)
                : base(services, microscope, layer, limits)
            {
            }

            public void Show(IViewerObjectsService viewer, IWdInterpolationData data, ILayer parent) => ShowWDInterpolation(viewer, data, parent);

            public void Hide(IViewerObjectsService viewer) => HideWDInterpolation(viewer);
        }

        [Fact]
        public void FocusMarkersShowEachInterpolationPoint()
        {
            var editor = new FocusEditor(host, microscope, layer, limits);
            var viewer = host.ViewerObjects;
            var points = new WdInterpolationData { Point1Position = new PointD(1, 2), Point2Position = new PointD(3, 4), Point3Position = new PointD(5, 6) };

            // Each set point gets a visible ellipse and a label at the same position, named by its
            // point number.
            editor.Show(viewer, points, layer);

            Assert.Equal(new[] { new PointD(1, 2), new PointD(3, 4), new PointD(5, 6) }, viewer.Ellipses.Select(e => e.Position));
            Assert.Equal(viewer.Ellipses.Select(e => e.Position), viewer.Labels.Select(l => l.Position));
            Assert.Equal(new[] { "Focus Point 1", "Focus Point 2", "Focus Point 3" }, viewer.Labels.Select(l => l.Text));
            Assert.All(viewer.Ellipses, e => Assert.True(e.Visible));

            points.Point2Position = null;
            // Showing again replaces the earlier markers. With point 2 unset, the labels keep the
            // numbers 1 and 3.
            editor.Show(viewer, points, layer);

            Assert.Equal(new[] { "Focus Point 1", "Focus Point 3" }, viewer.Labels.Select(l => l.Text));
            Assert.Equal(new[] { new PointD(1, 2), new PointD(5, 6) }, viewer.Ellipses.Select(e => e.Position));

            // Hiding destroys every marker that the editor created.
            editor.Hide(viewer);

            Assert.Empty(viewer.Ellipses);
            Assert.Empty(viewer.Labels);
        }
    }
}
