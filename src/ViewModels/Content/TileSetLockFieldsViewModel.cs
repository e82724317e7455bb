/*
 * Keeps editable column count, row count, tile HFW and total HFW for one tile layer, checks them
 * against an ITileLayerLimits object, and raises PropertySet for a value only once it has no
 * validation errors. Each setter stores the value, raises PropertyChanged and then
 * OnPropertyValidated, which asks the base class whether the property has errors before forwarding
 * it. The rules built in CreateValidationRules list the property names they depend on, and the
 * handlers on the limits object re-raise changes under those same names. Which cross-check applies
 * depends on the lock flags of the layout service: TotalHFWLocked or TileHFWLocked.
 */
using System;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Plugins.ViewModels.Validation.Base;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.ViewModels
{
    public class TileSetLockFieldsViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// Layer whose stored columns, rows, tile HFW, overlaps and pixel size feed the derived
        /// checks; these stored values are separate from the edited values kept in the fields
        /// below.
        /// </summary>
        private ITileLayer currentTileLayer;
        /// <summary>
        /// Supplies the TotalHFWLocked and TileHFWLocked flags that decide which cross-check the
        /// Columns, TileHfw and TotalHfw rules run.
        /// </summary>
        private readonly ILayoutService layoutService;
        /// <summary>
        /// Edited values, first copied from the layer in the constructor and then changed only
        /// through their property setters.
        /// </summary>
        private uint columns;
        private uint rows;
        private Length tileHfw;
        private Length totalHfw;
        /// <summary>
        /// Only written through CurrentTileLayerLimits, so event handlers are attached to whatever
        /// object this field holds.
        /// </summary>
        private ITileLayerLimits currentTileLayerLimits;

        /// <summary>
        /// Notifies external objects that a property was validated and set on the view model.
        /// Use this event to trigger changes on external objects.
        /// </summary>
        public event EventHandler<string> PropertySet;

        public ITileLayerLimits CurrentTileLayerLimits
        {
            get => currentTileLayerLimits;
            private set
            {
                // Moves the three event subscriptions from the old limits object to the new one,
                // so only the current object drives notifications; null is allowed on either side
                // and simply skips that half.
                if (currentTileLayerLimits != value)
                {
                    if (currentTileLayerLimits != null)
                    {
                        currentTileLayerLimits.PropertyChanged -= CurrentTileLayerLimits_PropertyChanged;
                        currentTileLayerLimits.ColumnsLimitsChanged -= CurrentTileLayerLimits_ColumnsLimitsChanged;
                        currentTileLayerLimits.RowsLimitsChanged -= CurrentTileLayerLimits_RowsLimitsChanged;
                    }
                    currentTileLayerLimits = value;
                    if (currentTileLayerLimits != null)
                    {
                        currentTileLayerLimits.PropertyChanged += CurrentTileLayerLimits_PropertyChanged;
                        currentTileLayerLimits.ColumnsLimitsChanged += CurrentTileLayerLimits_ColumnsLimitsChanged;
                        currentTileLayerLimits.RowsLimitsChanged += CurrentTileLayerLimits_RowsLimitsChanged;
                    }
                    OnPropertyChanged(nameof(CurrentTileLayerLimits));
                }
            }
        }

        /// <summary>
        /// RowsMax is a dependency of the Rows range rule, so announcing it here lets that rule be
        /// checked against the new limit.
        /// </summary>
        private void CurrentTileLayerLimits_RowsLimitsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(RowsMax));
        }

        /// <summary>
        /// ColumnsMax is a dependency of the Columns range rule, so announcing it here lets that
        /// rule be checked against the new limit.
        /// </summary>
        private void CurrentTileLayerLimits_ColumnsLimitsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ColumnsMax));
        }

        /// <summary>
        /// Re-raises the change under a dotted name such as "CurrentTileLayerLimits.TileHfwMin",
        /// which is the exact form of the dependency names used in CreateValidationRules.
        /// </summary>
        private void CurrentTileLayerLimits_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CurrentTileLayerLimits) + "." + e.PropertyName);
        }

        /// <summary>
        /// Falls back to 0 when no limits object is set.
        /// </summary>
        public uint RowsMax => CurrentTileLayerLimits?.RowsMax ?? 0u;

        public uint ColumnsMax => CurrentTileLayerLimits?.ColumnsMax ?? 0u;

        /// <summary>
        /// Assigning the current value again does nothing, so PropertySet is not raised a second
        /// time for an unchanged count.
        /// </summary>
        public uint Columns
        {
            get => this.columns;
            set
            {
                if (this.columns != value)
                {
                    this.columns = value;
                    OnPropertyChanged(nameof(Columns));
                    OnPropertyValidated(nameof(Columns));
                }
            }
        }

        public uint Rows
        {
            get => this.rows;
            set
            {
                if (this.rows != value)
                {
                    this.rows = value;
                    OnPropertyChanged(nameof(Rows));
                    OnPropertyValidated(nameof(Rows));
                }
            }
        }

        public Length TileHfw
        {
            get => this.tileHfw;
            set
            {
                if (this.tileHfw != value)
                {
                    this.tileHfw = value;
                    OnPropertyChanged(nameof(TileHfw));
                    OnPropertyValidated(nameof(TileHfw));
                }
            }
        }

        public Length TotalHfw
        {
            get => this.totalHfw;
            set
            {
                if (this.totalHfw != value)
                {
                    this.totalHfw = value;
                    OnPropertyChanged(nameof(TotalHfw));
                    OnPropertyValidated(nameof(TotalHfw));
                }
            }
        }

        /// <summary>
        /// Without limits this returns null. Example: TilesMax 100, Rows 2, Columns 4 gives a ratio
        /// of 0.5, 100 / 0.5 = 200, sqrt gives about 14.14 and the floor gives 14 columns. That
        /// count is combined with the layer's stored tile HFW (not the edited TileHfw) and its
        /// horizontal overlap, converted from a fraction to a percentage.
        /// </summary>
        public Length TotalHfwMax
        {
            get
            {
                // Calculate maximum limit from current columns and rows
                if (CurrentTileLayerLimits != null)
                {
                    // The column count is the square root of the maximum tile count scaled by the rows/columns ratio,
                    // floored so that the resulting total size stays within the tile limits
                    return StagePositioning.GetTotalSize((uint)Math.Floor(Math.Sqrt(CurrentTileLayerLimits.TilesMax / ((double)Rows / Columns))), currentTileLayer.TileHfw.ToRendarioType(), new Percentage(currentTileLayer.HorizontalOverlap * 100));
                }
                return null;
            }
        }

        public Length TotalHfwMin
        {
            get
            {
                // Calculate minimum limit from current columns and rows
                if (CurrentTileLayerLimits != null)
                {
                    // Product of the smallest tile width and the smallest column count, e.g.
                    // TileHfwMin 0.5 with ColumnsMin 2 gives 1; the current Rows and Columns are
                    // not used.
                    return (CurrentTileLayerLimits.TileHfwMin.ToRendarioType() * CurrentTileLayerLimits.ColumnsMin);
                }
                return null;
            }
        }

        #region Constructor
        /// <summary>
        /// Limits are assigned through the property so their events get subscribed. The four
        /// setters then run OnPropertyValidated before any rule exists and before any caller can
        /// have subscribed to PropertySet.
        /// </summary>
        public TileSetLockFieldsViewModel(ITileLayer tileLayer, ITileLayerLimits limit, ILayoutService layoutService)
        {
            this.currentTileLayer = tileLayer;
            this.CurrentTileLayerLimits = limit;
            this.layoutService = layoutService;

            this.Rows = tileLayer.Rows;
            this.Columns = tileLayer.Columns;
            this.TileHfw = tileLayer.TileHfw.ToRendarioType();
            this.TotalHfw = tileLayer.TotalHfw.ToRendarioType();

            CreateValidationRules();
        } 

        /// <summary>
        /// Runs the PropertySet check again whenever a property's errors change, so a value whose
        /// error clears because a dependency changed is still forwarded without being set again.
        /// </summary>
        protected override void OnErrorsChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnErrorsChanged(propertyName);

            OnPropertyValidated(propertyName);
        }

        /// <summary>
        /// Each Rules.Add call takes the property name, an optional list of dependency names, a
        /// message factory and a pass predicate. Columns and TileHfw each get two rules: a plain
        /// range check and a check that applies when total HFW is locked. The Rows and Columns
        /// range predicates pass whenever no limits object is set.
        /// </summary>
        private void CreateValidationRules()
        {
            // Rows validation rule: must be between RowsMin and RowsMax
            Rules.Add(nameof(Rows), new[] { nameof(CurrentTileLayerLimits), nameof(Columns), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.RowsMin), nameof(RowsMax) },
                () => $"Rows number must be between {CurrentTileLayerLimits.RowsMin} and {CurrentTileLayerLimits.RowsMax}.{Environment.NewLine}Maximum tile count is {CurrentTileLayerLimits.TilesMax:n0}.",
                       () => CurrentTileLayerLimits == null || CurrentTileLayerLimits != null && Rows <= CurrentTileLayerLimits.RowsMax && !(Rows < CurrentTileLayerLimits.RowsMin));

            // Columns validation rule: must be between ColumnsMin and ColumnsMax
            Rules.Add(nameof(Columns), new[] { nameof(CurrentTileLayerLimits), nameof(Rows), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.ColumnsMin), nameof(ColumnsMax) },
                () => $"Columns number must be between {CurrentTileLayerLimits.ColumnsMin} and {CurrentTileLayerLimits.ColumnsMax}.{Environment.NewLine}Maximum tile count is {CurrentTileLayerLimits.TilesMax:n0}.",
                       () => CurrentTileLayerLimits == null || Columns <= CurrentTileLayerLimits.ColumnsMax && !(Columns < CurrentTileLayerLimits.ColumnsMin));

            // Column validation rule if TotalHfw is locked: changing column must not exceed TileHfwMin and TileHfwMax
            Rules.Add(nameof(Columns), new[] { nameof(CurrentTileLayerLimits), nameof(Rows), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.TileHfwMin), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.TileHfwMax) },
                () => { ValidateColumns(out string errorMessage); return errorMessage; },
                () => { return ValidateColumns(out _); });

            // TileHFW validation rule: must not exceed TileHfwMin and TileHfwMax
            Rules.Add(nameof(TileHfw), new[] { nameof(CurrentTileLayerLimits), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.TileHfwMin), nameof(CurrentTileLayerLimits) + "." + nameof(CurrentTileLayerLimits.TileHfwMax) },
                () => { IsTileHfwValid(TileHfw, out string errorMessage); return errorMessage; },
                () => { return IsTileHfwValid(TileHfw, out _); });

            // TileHfW validation rule if TotalHFW is locked
            // Must not exceed in other dimension due to aspect ratio
            Rules.Add(nameof(TileHfw), () => { ValidateTileHfwLocked(out string errorMessage); return errorMessage; },
                () => { return ValidateTileHfwLocked(out _); });

            // TotalHfw validation rule - TotalHfw must not exceed TotalHfwMax and not lower than TotalHfwMin
            Rules.Add(nameof(TotalHfw), () => { ValidateTotalHfw(out string errorMessage); return errorMessage; },
                () => { return ValidateTotalHfw(out _); });
        }

        private void OnPropertyValidated([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Only the four editable properties are forwarded. Any other name, or a property that
            // still has errors, raises nothing.
            if (!HasAnyErrors(propertyName))
            {
                switch (propertyName)
                {
                    case nameof(Rows):
                        PropertySet?.Invoke(this, nameof(Rows));
                        break;
                    case nameof(Columns):
                        PropertySet?.Invoke(this, nameof(Columns));
                        break;                    
                    case nameof(TileHfw):
                        PropertySet?.Invoke(this, nameof(TileHfw));
                        break;
                    case nameof(TotalHfw):
                        PropertySet?.Invoke(this, nameof(TotalHfw));
                        break;
                }
            }
        }

        private bool ValidateColumns(out string error)
        {
            // With total HFW locked, a new column count changes the tile size: GetTileSize spreads
            // the edited total HFW over Columns tiles with the layer's overlap, and the result
            // must fall within the tile HFW limits.
            if (layoutService.TotalHFWLocked)
            {
                //Total hfw locked so see if tile hfw results in valid hfw based on updated column count
                var tileHfw = StagePositioning.GetTileSize(Columns, totalHfw, new Percentage(currentTileLayer.HorizontalOverlap * 100));
                return IsTileHfwValid(tileHfw, out error);
            }

            // Without that lock the column count has no effect on tile size, so this check always
            // passes.
            error = "";
            return true;
        }

        private bool ValidateTotalHfw(out string errorMessage)
        {
            // Checks run in order: no limits means pass, then the absolute range, then the check
            // chosen by the lock flag.
            errorMessage = null;

            if (CurrentTileLayerLimits == null)
                return true;

            // Check minimum and maximum range of TotalHfw
            if (TotalHfw == null || (TotalHfw > TotalHfwMax || TotalHfw < TotalHfwMin))
            {
                // A null TotalHfw also lands here, because the null test comes before the range
                // comparison.
                errorMessage = $"Total HFW must be a value between {TotalHfwMin.ToString("0.####")} and {TotalHfwMax.ToString("0.####")}.{Environment.NewLine}Maximum tile count is {CurrentTileLayerLimits.TilesMax:n0}.";
                return false;
            }

            // If locked then Total size becomes limiting factor based on Tile Size
            if (layoutService.TileHFWLocked)
            {
                // Find out the new tile count based on the updated Total Hfw and Tile HFW
                uint newTileCount = StagePositioning.GetTileCount(currentTileLayer.TileHfw.ToRendarioType(), TotalHfw, new Percentage(currentTileLayer.HorizontalOverlap * 100));

                // from new tile count, find the new ColRows count and if it violates the Min/Max range
                uint newColRowsCount = (uint)Math.Ceiling((double)newTileCount / currentTileLayer.Columns * currentTileLayer.Rows);
                // Example: 10 tiles, a layer with 4 columns and 3 rows gives 10 / 4 * 3 = 7.5,
                // rounded up to 8, so IsColRowsValid checks 8 * 10 against TilesMax.
                return IsColRowsValid(newColRowsCount, newTileCount, out errorMessage);
            }
            else
            {
                // If column and rows are locks then verify new tile HFW is not out of limit
                Length tileHfw = StagePositioning.GetTileSize(currentTileLayer.Columns, TotalHfw, new Percentage(currentTileLayer.HorizontalOverlap * 100));
                // The layer's stored column count stays fixed, so the tile size comes from the new
                // total; it must fall within the tile HFW limits.
                return IsTileHfwValid(tileHfw, out errorMessage);
            }
        }

        private bool ValidateTileHfwLocked(out string error)
        {
            // Without a total HFW lock this check passes with an empty message.
            if (layoutService.TotalHFWLocked)
            {
                //Tile HFW is being updated and total hfw is locked
                Length tileHFWYAxis = currentTileLayer.TileHfw.ToRendarioType() * currentTileLayer.TilePixelHeight / currentTileLayer.TilePixelWidth;

                // Tile height is the stored tile HFW scaled by pixel height over width, e.g. 100
                // with 1024 by 1536 pixels gives about 66.67; the rows of that height plus the
                // vertical overlap give the fixed total height.
                Length totalHfwYAxis = StagePositioning.GetTotalSize(currentTileLayer.Rows, tileHFWYAxis, new Percentage(currentTileLayer.VerticalOverlap * 100));

                Length totalHfw = StagePositioning.GetTotalSize(currentTileLayer.Columns, currentTileLayer.TileHfw.ToRendarioType(), new Percentage(currentTileLayer.HorizontalOverlap * 100));

                // Counts how many tiles of the edited TileHfw are needed across the fixed total
                // width taken from the layer's stored values.
                uint newColumns = StagePositioning.GetTileCount(TileHfw, totalHfw, new Percentage(currentTileLayer.HorizontalOverlap * 100));

                // The edited tile height is scaled by the same pixel ratio, giving the row count
                // needed to cover the fixed total height.
                uint newRows = StagePositioning.GetTileCount(TileHfw * currentTileLayer.TilePixelHeight / currentTileLayer.TilePixelWidth, totalHfwYAxis, new Percentage(currentTileLayer.VerticalOverlap * 100));

                // Only the product of the two counts is checked against TilesMax; the per-axis
                // minimum and maximum counts are not used here.
                return IsColRowsValid(newRows, newColumns, out error);
            }
            else
            {
                error = "";
                return true;
            }
        }

        private bool IsTileHfwValid(Length value, out string errorMessage)
        {
            // Null and zero are rejected first. The wording of the message depends on whether
            // limits are known.
            if (value == null || value.Equals(Length.Zero))
            {
                if (CurrentTileLayerLimits != null)
                    errorMessage = $"Tile HFW must be a length value between {CurrentTileLayerLimits.TileHfwMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.TileHfwMax.ToRendarioType().ToString("0.####")}.";
                else
                    errorMessage = $"Tile HFW must be a length value greater than zero.";
                return false;
            }
            // Bounds are inclusive. With no limits object, any non-null, non-zero value passes.
            if (CurrentTileLayerLimits != null && (value < CurrentTileLayerLimits.TileHfwMin.ToRendarioType() || value > CurrentTileLayerLimits.TileHfwMax.ToRendarioType()))
            {
                errorMessage = $"This value would result in unsupported Tile HFW of {value.ToString("0.####")}. HFW must be between {CurrentTileLayerLimits.TileHfwMin.ToRendarioType().ToString("0.####")} and {CurrentTileLayerLimits.TileHfwMax.ToRendarioType().ToString("0.####")}.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        private bool IsColRowsValid(uint rows, uint columns, out string errorMessage)
        {
            errorMessage = null;
            if (CurrentTileLayerLimits == null)
            {
                return true;
            }

            // Example: 8 rows by 10 columns passes only when TilesMax is at least 80.
            bool result = columns * rows <= CurrentTileLayerLimits.TilesMax;
            if (!result)
                errorMessage = $"This value would result in too many tiles. The limit is {CurrentTileLayerLimits.TilesMax:n0}";
            return result;
        }

        protected override void OnDispose(bool disposing)
        {
            // Detaches from the limits object so it stops calling into this instance; skipped on
            // the finalizer path, where disposing is false.
            if (disposing && currentTileLayerLimits != null)
            {
                currentTileLayerLimits.PropertyChanged -= CurrentTileLayerLimits_PropertyChanged;
                currentTileLayerLimits.ColumnsLimitsChanged -= CurrentTileLayerLimits_ColumnsLimitsChanged;
                currentTileLayerLimits.RowsLimitsChanged -= CurrentTileLayerLimits_RowsLimitsChanged;
            }
            base.OnDispose(disposing);
        }
        #endregion
    }
}
