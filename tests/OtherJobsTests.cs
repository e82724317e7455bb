/*
 * Checks the grid-mask view model, the command helpers and the two EDS choice view models against
 * MapsHost service objects. Each class sets up its fixture in fields and its constructor, and
 * xUnit builds a new instance for each test, so lists changed in one test never reach another. The
 * grid tests drive the view model through UpdateGridMaskList and MaskSelected, then read back the
 * parameters and the tile layer.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.DataTypes;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using MapsHost;
using Xunit;

namespace Maps.Plugins.ViewModels.Tests
{
    public class GridMaskViewModelTests
    {
        private readonly ServiceLocator host = new ServiceLocator();
        private readonly TileLayer tileLayer = NewLayer("Tile set");
        private readonly TileLayer gridA = NewLayer("Grid A");
        private readonly TileLayer gridB = NewLayer("Grid B");
        private readonly GridMaskParameters parameters = new GridMaskParameters();
        private readonly GridMaskViewModel gridMask;

        public GridMaskViewModelTests()
        {
            // Only the grids go to grid detection, so the tile layer, though known to the layers
            // manager, must stay out of the mask list.
            host.GridDetection.GridLayers.AddRange(new[] { gridA, gridB });
            host.LayersManager.Layers.AddRange(new[] { tileLayer, gridA, gridB });
            gridMask = new GridMaskViewModel(host.GridDetection, host.LayersManager);
        }

        private static TileLayer NewLayer(string name) => new TileLayer(name, 2, 2, 512, 512, new LengthValue(1e-4), 0.1);

        [Fact]
        public void TheListHoldsNoneAndTheGridLayersOfNow()
        {
            // The list is rebuilt from grid detection on each call, with "None" first; once no
            // grids are left, only "None" remains and editing is off.
            gridMask.UpdateGridMaskList(tileLayer, parameters, true);

            Assert.Equal(new[] { "None", "Grid A", "Grid B" }, gridMask.MaskList);
            Assert.True(gridMask.CanEditGridMask);

            host.GridDetection.GridLayers.Clear();
            gridMask.UpdateGridMaskList(tileLayer, parameters, true);

            Assert.Equal(new[] { "None" }, gridMask.MaskList);
            Assert.False(gridMask.CanEditGridMask);
        }

        [Fact]
        public void ChoosingAMaskAppliesItToTheLayer()
        {
            gridMask.UpdateGridMaskList(tileLayer, parameters, true);

            // A mask is chosen by display name: the grid's guid goes to the parameters and the
            // grid itself onto the tile layer.
            gridMask.MaskSelected = "Grid B";
            Assert.Equal(gridB.Guid, parameters.MaskSelected);
            Assert.Same(gridB, tileLayer.GridMask);
            Assert.Equal("Grid B", gridMask.MaskSelected);

            // An unknown name is ignored, and "None" afterwards clears both the guid and the
            // layer's mask.
            gridMask.MaskSelected = "Grid C";
            Assert.Equal(gridB.Guid, parameters.MaskSelected);

            gridMask.MaskSelected = "None";
            Assert.Null(parameters.MaskSelected);
            Assert.Null(tileLayer.GridMask);
            Assert.Equal("None", gridMask.MaskSelected);
        }
    }

    public class CommandTests
    {
        /// <summary>
        /// The command is given no host, yet its error is expected among this host's dialog
        /// messages.
        /// </summary>
        private readonly ServiceLocator host = new ServiceLocator();

        [Fact]
        public void ExecuteRunsTheActionWithItsParameter()
        {
            object received = null;
            // The action has run by the time Execute returns, and IsRunning is false again.
            var command = Command.CreateCommand("Run", parameter => received = parameter);

            command.Execute("tile");

            Assert.Equal("tile", received);
            Assert.False(command.IsRunning);
        }

        [Fact]
        public void AnExceptionInTheActionIsShownAsAnError()
        {
            var command = Command.CreateCommand("Fail", parameter => throw new InvalidOperationException("Stage not ready"));

            // The exception stays inside Execute and comes out as exactly one dialog message.
            command.Execute(null);

            Assert.Equal("[Error] Error: Stage not ready", Assert.Single(host.Dialogs.Messages));
            Assert.False(command.IsRunning);
        }

        [Fact]
        public void CanExecuteAsksTheFunctionWithTheParameter()
        {
            var command = Command.CreateCommand("Check", parameter => { }, parameter => "yes".Equals(parameter));

            Assert.True(command.CanExecute("yes"));
            Assert.False(command.CanExecute("no"));
        }

        [Fact]
        public void MapsCommandCanExecuteWithEachForm()
        {
            bool allowed = false;
            // The function is asked again on each CanExecute, so changing allowed later changes
            // the answer.
            var withoutParameter = new MapsCommand(parameter => { }, () => allowed);
            var withParameter = new MapsCommand(parameter => { }, (object parameter) => parameter is int);

            Assert.True(new MapsCommand(parameter => { }).CanExecute(null));
            // The cast picks the Func<bool> constructor, since a bare null would fit both
            // predicate forms.
            Assert.True(new MapsCommand(parameter => { }, (Func<bool>)null).CanExecute(null));
            Assert.False(withoutParameter.CanExecute(null));
            allowed = true;
            Assert.True(withoutParameter.CanExecute(null));
            Assert.True(withParameter.CanExecute(3));
            Assert.False(withParameter.CanExecute("3"));
        }
    }

    public class EdsChoiceViewModelTests
    {
        [Fact]
        public void PerformEdsAcquisitionWritesThroughToTheChoice()
        {
            var choice = new EdsPerformEdsAcquisitionChoice();
            var viewModel = new EdsPerformEdsAcquisitionChoiceViewModel(choice);

            viewModel.EdsAcquisitionEnabled = true;

            Assert.True(choice.IsEnabled);
            Assert.True(viewModel.EdsAcquisitionEnabled);
        }

        [Fact]
        public void RelativeResolutionFollowsTheChoice()
        {
            var choice = new EdsRelativeResolutionChoice();
            // The list changes after the view model is built, so the view model must take the new
            // list and raise PropertyChanged for it; "1:4" exists only in the new list.
            choice.SetResolutions(new[] { "1:1", "1:2" });
            var viewModel = new EdsRelativeResolutionChoiceViewModel(choice);
            var changed = new List<string>();
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            choice.SetResolutions(new[] { "1:2", "1:4", "1:8" });
            viewModel.SelectedEdsResolution = "1:4";

            Assert.Equal(new[] { "1:2", "1:4", "1:8" }, viewModel.EdsResolutions);
            Assert.Contains(nameof(viewModel.EdsResolutions), changed);
            Assert.Equal("1:4", choice.SelectedEdsResolutionOption);
        }
    }
}
