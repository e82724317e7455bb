/*
 * Holds the state behind an element-and-colour picker dialog: selected element names, per-element
 * colour overrides, a list of disabled names and an optional predefined palette. Three commands
 * edit this state in place, and the dialog's creator reads SelectedElements and ElementColors back
 * after the dialog closes. The creator may replace the lists and the dictionary, so the commands
 * act on whichever instances are assigned at the time.
 */
namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;

    public class EdsElementColorSelectionViewModel : Maps.Plugins.Interfaces.IViewModel
    {
        public List<string> SelectedElements { get; set; }

        public Dictionary<string, Color> ElementColors { get; set; }

        public List<string> DisabledElements { get; set; }

        public ICommand ToggleSelectionCommand { get; set; }

        public ICommand ChangeColorCommand { get; set; }

        public ICommand ResetColorCommand { get; set; }

        public List<Color> PredefinedColors { get; set; }

        public bool UsePredefinedColors { get; set; }

        public EdsElementColorSelectionViewModel()
        {
            this.SelectedElements = new List<string>();
            this.ElementColors = new Dictionary<string, Color>();
            this.DisabledElements = new List<string>();
            this.ToggleSelectionCommand = new MapsCommand(this.ToggleSelection, nameof(this.ToggleSelectionCommand), false);
            this.ChangeColorCommand = new MapsCommand(this.ChangeColor, nameof(this.ChangeColorCommand), false);
            this.ResetColorCommand = new MapsCommand(this.ResetColor, nameof(this.ResetColorCommand), false);
            this.PredefinedColors = new List<Color>();
            this.UsePredefinedColors = false;
        }

        /// <summary>
        /// The parameter's ToString() gives the element name. A name already present is removed and
        /// a missing one is added, so toggling "Fe" twice leaves the list as it was. A null
        /// parameter throws.
        /// </summary>
        private void ToggleSelection(object elementObject)
        {
            var element = elementObject.ToString();
            if (this.SelectedElements.Contains(element))
            {
                this.SelectedElements.Remove(element);
            }
            else
            {
                this.SelectedElements.Add(element);
            }
        }

        /// <summary>
        /// Only a KeyValuePair&lt;string, Color&gt; parameter has an effect, and any other value is
        /// ignored. The key gets the given colour whether it is new or already present.
        /// </summary>
        private void ChangeColor(object elementColorObject)
        {
            if (elementColorObject is KeyValuePair<string, Color> elementColor)
            {
                if (this.ElementColors.ContainsKey(elementColor.Key))
                {
                    this.ElementColors[elementColor.Key] = elementColor.Value;
                }
                else
                {
                    this.ElementColors.Add(elementColor.Key, elementColor.Value);
                }
            }
        }

        /// <summary>
        /// Dropping the entry removes the element's custom colour. Remove does nothing for a key
        /// that is absent, so resetting an element that has no override leaves the dictionary
        /// unchanged.
        /// </summary>
        private void ResetColor(object elementObject)
        {
            var element = elementObject.ToString();
            this.ElementColors.Remove(element);
        }
    }
}
