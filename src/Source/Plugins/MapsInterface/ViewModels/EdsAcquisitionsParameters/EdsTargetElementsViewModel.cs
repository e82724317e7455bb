/*
 * Shows the target EDS elements as one comma-separated string and lets the user edit them in a
 * modal OK/Cancel dialog. The constructor chooses one of two dialogs: a plain selection list or,
 * when useColors is true, a list with per-element colours, disabled names and a predefined
 * palette. Only an Ok result writes the choice back, through TrySetElements or
 * TrySetElementsAndColors. The displayed string is refreshed from the ElementsChanged event, not
 * from the dialog. That subscription is removed on dispose.
 */
namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Media;
    using Maps.Plugins.Interfaces.Eds;
    using Maps.Plugins.Interfaces.Services;

    public class EdsTargetElementsViewModel : ViewModelBase
    {
        private readonly IEdsTargetElements edsElements;
        private readonly Maps.Plugins.Interfaces.Services.DialogFactoryService.IDialogFactoryService dialogFactoryService;
        /// <summary>
        /// This is set only when colours are used and stays null otherwise; only the colour dialog
        /// reads it.
        /// </summary>
        private readonly List<Color> predefinedColors;
        /// <summary>
        /// A comma-separated list of names, split and trimmed when the colour dialog opens, so "C,
        /// N" becomes ["C","N"]. The default empty string yields a single empty entry.
        /// </summary>
        private readonly string disabledElements;
        private string selectedElements;

        public Maps.Plugins.Interfaces.IMapsCommand SelectElementsCommand { get; }

        public string SelectedElements
        {
            get => this.selectedElements;

            private set
            {
                this.selectedElements = value;
                this.OnPropertyChanged(nameof(SelectedElements));
            }
        }

        /// <summary>
        /// useColors fixes which dialog the command opens for this instance's whole life. A null
        /// palette becomes an empty list, which turns predefined colours off.
        /// </summary>
        public EdsTargetElementsViewModel(IEdsTargetElements edsElements, Maps.Plugins.Interfaces.Services.DialogFactoryService.IDialogFactoryService dialogFactoryService, bool useColors = false, List<Color> predefinedColors = null, string disabledElements = "")
        {
            this.edsElements = edsElements;
            this.dialogFactoryService = dialogFactoryService;
            this.disabledElements = disabledElements;
            if (useColors)
            {
                this.predefinedColors = predefinedColors ?? new List<Color>();
                this.SelectElementsCommand = new MapsCommand((_) => this.SelectElementsWithColor(), nameof(this.SelectElementsCommand), false);
            }
            else
            {
                this.SelectElementsCommand = new MapsCommand((_) => this.SelectElements(), nameof(this.SelectElementsCommand), false);
            }

            // The initial refresh fills SelectedElements immediately, and the subscription keeps
            // the text in step with later changes to the source.
            edsElements.ElementsChanged += this.EdsElements_ElementsChanged;
            UpdateDisplayedElementList();
        }

        private void SelectElements()
        {
            var edsElementsSelection = new EdsElementsSelectionViewModel()
            {
                SelectedElements = this.edsElements.GetElements()
            };

            var dialog = this.dialogFactoryService.CreateCustomContentDialog(
                "Select Elements",
                edsElementsSelection,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.OKCancel,
                HorizontalAlignment.Right,
                true);

            dialog.AddCustomButton("OK", dialog.OkCommand, isPrimary: true, isCancel: false, true, "Selects elements", "MapsUIMapsUIIdentifiersDialogOkButton");
            dialog.AddCustomButton("Cancel", dialog.CancelCommand, isPrimary: false, isCancel: true, true, "Cancel elements selection", "MapsUIMapsUIIdentifiersDialogCancelButton");

            dialog.ShowDialog();

            // Any result other than Ok discards the edits. On Ok the edited list goes to
            // TrySetElements, and its outcome is not checked here.
            if (dialog.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                this.edsElements.TrySetElements(edsElementsSelection.SelectedElements);
            }
        }

        private void SelectElementsWithColor()
        {
            // The dialog opens on the source's current elements and colours. UsePredefinedColors
            // is true only when the palette holds at least one colour.
            var edsElementWithColorsSelection = new EdsElementColorSelectionViewModel()
            {
                SelectedElements = this.edsElements.GetElements(),
                DisabledElements = disabledElements.Split(',').Select(e => e.Trim()).ToList(),
                ElementColors = this.edsElements.GetElementColors(),
                PredefinedColors = this.predefinedColors,
                UsePredefinedColors = this.predefinedColors.Any()
            };

            var dialog = this.dialogFactoryService.CreateCustomContentDialog(
                "Select Elements",
                edsElementWithColorsSelection,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.OKCancel,
                HorizontalAlignment.Right,
                true);

            dialog.AddCustomButton("OK", dialog.OkCommand, isPrimary: true, isCancel: false, true, "Selects elements", "MapsUIMapsUIIdentifiersDialogOkButton");
            dialog.AddCustomButton("Cancel", dialog.CancelCommand, isPrimary: false, isCancel: true, true, "Cancel elements selection", "MapsUIMapsUIIdentifiersDialogCancelButton");

            dialog.ShowDialog();

            // On Ok the selection and the colour dictionary are written back in a single call.
            if (dialog.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                this.edsElements.TrySetElementsAndColors(edsElementWithColorsSelection.SelectedElements, edsElementWithColorsSelection.ElementColors);
            }
        }

        private void EdsElements_ElementsChanged(object sender, System.EventArgs e)
        {
            this.UpdateDisplayedElementList();
        }

        /// <summary>
        /// The text is rebuilt from GetElements, not from any dialog, so it always reflects the
        /// source.
        /// </summary>
        private void UpdateDisplayedElementList()
        {
            var elementsList = this.edsElements.GetElements();
            this.SelectedElements = this.GetFlattenedElementList(elementsList);
        }

        /// <summary>
        /// Each entry is compared with the list's last entry to decide whether ", " follows it. For
        /// example, ["Fe","O","Si"] gives "Fe, O, Si" and a single entry gives "Fe". An empty list
        /// skips the loop, so Last() is never called and the result is "".
        /// </summary>
        private string GetFlattenedElementList(List<string> elementsList)
        {
            var stringBuilder = new StringBuilder();
            foreach (var element in elementsList)
            {
                stringBuilder.Append(element);
                if (elementsList.Last() != element)
                {
                    stringBuilder.Append(", ");
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Removing the handler drops the reference that the source holds to this view model, so
        /// the view model stops updating after disposal.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.edsElements.ElementsChanged -= this.EdsElements_ElementsChanged;
            }

            base.OnDispose(disposing);
        }
    }
}
