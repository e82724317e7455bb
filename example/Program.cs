/*
 * Runs the tile set editor view model against the local host. A Program instance subscribes to
 * validation messages, and a 3 x 3 layer of 1024 x 768 pixel tiles is wrapped with its limits.
 * Three edits are applied, then the program polls until the derived values appear and prints them.
 * The edits set 5 columns, then a horizontal overlap of 205 pixels, then 11 columns, which is
 * above ColumnsMax of 10.
 */
using System;
using System.Linq;
using System.Threading;
using Maps.Plugins.DataTypes;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.ViewModels.Validation;
using MapsHost;

namespace Example
{
    /// <summary>
    /// Edits a tile set of 3 x 3 tiles with the host stand-in, as the tile set editor of MAPS does.
    /// </summary>
    public class Program : IHandle<ValidationUpdated>
    {
        public static void Main()
        {
            var host = new ServiceLocator();
            // A separate instance receives the messages, because Main is static and handles none
            // itself.
            host.EventAggregator.Subscribe(new Program());

            var layer = new TileLayer("Tile set", 3, 3, 1024, 768, new LengthValue(100e-6), 0.1);
            var limits = new TileLayerLimits
            {
                TileHfwMin = new LengthValue(1e-6), TileHfwMax = new LengthValue(1e-3),
                ColumnsMin = 1, ColumnsMax = 10, RowsMin = 1, RowsMax = 10, TilesMax = 100,
                OverlapMin = 0, OverlapMax = 0.5,
            };
            var editor = new TileSetEditViewModel(host, new MicroscopeManager(), layer, limits);

            editor.TileSetLockFieldsVm.Columns = 5;
            editor.OverlapHorizontalPixels = 205;
            editor.TileSetLockFieldsVm.Columns = 11;

            // The layer is resized in the background; the tile counts and the disk space follow after a debounce
            while (editor.TotalTiles != 15 || editor.DiskSpaceNeeded.TotalSpaceNeeded != 15L * 1024 * 768)
            {
                // The wait ends only at 15 tiles, which is 3 rows by 5 columns, and at 15 times
                // 1024 x 768 for the space needed; until both values appear, the loop keeps
                // sleeping.
                Thread.Sleep(50);
            }

            Console.WriteLine($"Rows x columns: {editor.Rows} x {editor.Columns}");
            Console.WriteLine($"Tile HFW: {editor.TileHfw.ToString("0.####")}, total HFW: {editor.TotalHfw.ToString("0.####")}");
            Console.WriteLine($"Horizontal overlap: {editor.OverlapHorizontal.ToDouble():P1} ({editor.OverlapHorizontalPixels} px)");
            Console.WriteLine($"Tiles: {editor.TotalTiles}, to acquire: {editor.TilesToAcquire}, acquired: {editor.TilesAcquired}");
            Console.WriteLine($"Disk space needed: {editor.DiskSpaceNeeded.SpaceNeeded:n0} bytes of {editor.DiskSpaceNeeded.SpaceAvailable:n0} free");
        }

        public void Handle(ValidationUpdated message)
        {
            // Flattens the messages of all properties into one list; the layer's Guid and the
            // property names are not printed.
            foreach (string error in message.Errors.SelectMany(property => property.Value))
            {
                Console.WriteLine($"Validation error: {error}");
            }
        }
    }
}
