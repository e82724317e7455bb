/*
 * Backs a plain element-selection dialog: a toggle command adds a name to SelectedElements or
 * removes it, and the creator may replace this list and reads it back when the dialog is accepted.
 */
namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    using System;
    using System.Windows.Input;
    using System.Collections.Generic;

    public class EdsElementsSelectionViewModel : Maps.Plugins.Interfaces.IViewModel
    {
        public ICommand ToggleSelectionCommand { get; set; }

        public List<string> SelectedElements { get; set; } = new List<string>();

        public EdsElementsSelectionViewModel()
        {
            ToggleSelectionCommand = new MapsCommand(ToggleSelection, nameof(ToggleSelectionCommand), false);
        }

        /// <summary>
        /// The parameter is cast rather than converted, so a non-string value throws
        /// InvalidCastException, while null passes the cast and is toggled as a null entry.
        /// </summary>
        private void ToggleSelection(object elementObject)
        {
            var element = (string)elementObject;
            if (SelectedElements.Contains(element))
            {
                SelectedElements.Remove(element);
            }
            else
            {
                SelectedElements.Add(element);
            }
        }
    }
}
