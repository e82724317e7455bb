/*
 * Pairs a named command with a display brush and the layer type it targets, handing the name,
 * command and optional tooltip source to BaseAction.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using Maps.Plugins.Interfaces.Controls;

namespace Maps.Plugins.ViewModels
{
    public class PostProcessingAction : BaseAction, IPostProcessingAction
    {
        public SolidColorBrush Color { get; }
        public Type LayerType { get; }

        public PostProcessingAction(string actionName, ICommand action, SolidColorBrush color, Type layerType, Func<string> getToolTip = null) :
            base(actionName, action, getToolTip)
        {
            Color    = color;
            LayerType = layerType;
        }
    }
}
