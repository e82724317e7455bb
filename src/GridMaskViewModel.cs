/*
 * Tracks which grid layer, if any, serves as the mask for a tile layer, and applies a change of
 * mask through the grid detection service. UpdateGridMaskList must run first. It rebuilds the
 * name-to-layer map, stores the tile layer and parameters, and syncs the bindable name list.
 * MaskSelected then turns the stored mask Guid back into a display name. Setting it writes the new
 * Guid and starts applying the mask without awaiting it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.ViewModels
{
    public class GridMaskViewModel : ViewModelBase
    {
        public static readonly string noneString = "None";

        private readonly IGridDetectionService gridDetectionService;

        private readonly ILayersManagerService layerManagerService;

        private readonly Dictionary<string, ITileLayer> maskDictionary = new Dictionary<string, ITileLayer>();

        private bool canEditGridMask;

        private ITileLayer currentTileLayer;

        private IGridMaskParameters currentParameters;

        public GridMaskViewModel(IGridDetectionService gridDetectionService, ILayersManagerService layerManager)
        {
            this.gridDetectionService = gridDetectionService;
            this.layerManagerService = layerManager;
        }

        public ObservableCollection<string> MaskList { get; } = new ObservableCollection<string>();

        public bool CanEditGridMask
        {
            get => canEditGridMask;
            private set
            {
                canEditGridMask = value;
                OnPropertyChanged(nameof(CanEditGridMask));
            }
        }

        public void UpdateGridMaskList(ITileLayer tileLayer, IGridMaskParameters parameters, bool defaultCanEditMask)
        {
            maskDictionary.Clear();
            // The "None" entry maps to null, so choosing it clears the stored Guid and applies a
            // null mask.
            maskDictionary.Add(noneString, null);
            var gridTileLayers = gridDetectionService.GetGridTileLayers();
            currentTileLayer = tileLayer;
            currentParameters = parameters;
            // Editing is offered only when at least one grid layer exists; for example, a default
            // of true with zero layers gives false.
            CanEditGridMask = defaultCanEditMask && (gridTileLayers.Count > 0);

            foreach (var layer in gridTileLayers)
            {
                // Dictionary.Add throws on a duplicate display name, including a grid layer named
                // "None".
                maskDictionary.Add(layer.DisplayName, layer);
            }

            // Removing stale names and adding only the missing ones, rather than clearing, leaves
            // unchanged entries in place in the bound collection; new names go at the end.
            var lessLayers = MaskList.Except(maskDictionary.Keys).ToList();
            foreach (var t in lessLayers)
            {
                MaskList.Remove(t);
            }

            var moreLayers = maskDictionary.Keys.Except(MaskList).ToList();
            foreach (var t in moreLayers)
            {
                MaskList.Add(t);
            }

            OnPropertyChanged(nameof(MaskList));
            OnPropertyChanged(nameof(MaskSelected));
        }

        public string MaskSelected
        {
            get
            {
                if (currentParameters?.MaskSelected != null)
                {
                    // A Guid that no longer resolves to a layer falls back to "None".
                    var foundLayer = layerManagerService.FindLayer(currentParameters.MaskSelected.GetValueOrDefault());
                    if (foundLayer != null)
                    {
                        return foundLayer.DisplayName;
                    }
                }

                return noneString;
            }

            set
            {
                // Names not in the map are ignored, including any set before UpdateGridMaskList
                // has filled it.
                if (value != null && maskDictionary != null && maskDictionary.Count > 0 && maskDictionary.ContainsKey(value))
                {
                    var newMask = maskDictionary[value];
                    currentParameters.MaskSelected = newMask?.Guid;
                    OnPropertyChanged(nameof(MaskSelected));
                    // The returned task is discarded, so the setter returns before the mask is
                    // applied and any failure goes unobserved here.
                    _ = gridDetectionService.ApplyGridMaskAsync(currentTileLayer, newMask);
                }
            }
        }
    }
}
