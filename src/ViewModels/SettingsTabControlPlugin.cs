using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Plugin.Interfaces.Controls;
using Maps.Common.Annotations;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.ViewModels.Interfaces;
using Orientation = System.Windows.Controls.Orientation;

namespace Maps.Plugins.ViewModels
{
    /// <summary>
    ///     The settings tab control plugin.
    /// </summary>
    public class SettingsTabControlPlugin : ISettingsTabControl, INotifyPropertyChanged
    {
        private List<Control> controls;
        private List<ISettings> controlsViewModels;


        /// <summary>
        ///     Initializes a new instance of the <see cref="SettingsTabControlPlugin" /> class.
        /// </summary>
        /// <param name="control">
        ///     The control.
        /// </param>
        /// <param name="pluginGuid">
        ///     The plugin GUID.
        /// </param>
        /// <param name="header">
        ///     The header.
        /// </param>
        /// <param name="vm">
        ///     The VM.
        /// </param>
        public SettingsTabControlPlugin(Control control, Guid pluginGuid, string header, ISettings vm)
            : this(control, pluginGuid, header, vm, false)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="SettingsTabControlPlugin" /> class.
        /// </summary>
        /// <param name="control">
        ///     The control.
        /// </param>
        /// <param name="pluginGuid">
        ///     The plugin GUID.
        /// </param>
        /// <param name="header">
        ///     The header.
        /// </param>
        /// <param name="vm">
        ///     The VM.
        /// </param>
        /// <param name="isChild">
        ///     The is child.
        /// </param>
        public SettingsTabControlPlugin(Control control, Guid pluginGuid, string header, ISettings vm, bool isChild)
        {
            Control = control;
            PluginGuid = pluginGuid;
            Header = header;
            vm.AreSettingsChanged += Vm_AreSettingsChanged;
            this.controls = new List<Control> {Control};
            controlsViewModels = new List<ISettings> {vm};
            IsChild = isChild;
            var automationId = control?.GetValue(AutomationProperties.AutomationIdProperty).ToString();
            // AutomationId stays null when the control is null or has no automation id.
            if (!string.IsNullOrWhiteSpace(automationId))
            {
                AutomationId = automationId;
            }
        }

        private void Vm_AreSettingsChanged(object sender, EventArgs e)
        {
            OnAreSettingsChangedChanged();
            OnPropertyChanged(nameof(IsValid));
        }

        /// <inheritdoc />
        public Guid PluginGuid { get; }

        /// <inheritdoc />
        public Control Control { get; private set; }

        /// <inheritdoc />
        public string Header { get; }

        /// <inheritdoc />
        public bool IsChild { get; }

        /// <inheritdoc />
        public string AutomationId { get; }

        /// <inheritdoc />
        public bool IsValid => controlsViewModels.All(vm => vm.IsValid);

        /// <inheritdoc />
        public bool IsDirty => controlsViewModels.Any(vm => vm.IsDirty) && IsValid;

        /// <inheritdoc />
        public event EventHandler AreSettingsChanged;

        /// <inheritdoc />
        public IList<ApplySettingsResult> Apply()
        {
            // The results follow the order the view models were added, starting with the
            // constructor's view model.
            var results = new List<ApplySettingsResult>();
            foreach (var vm in controlsViewModels)
            {
                results.Add(vm.Apply());
            }

            return results;
        }

        /// <inheritdoc />
        public void Append(ISettingsTabControl toAppend)
        {
            // Tabs are merged only when their headers match exactly; any other tab is ignored
            // without notice.
            if (Header != toAppend.Header) return;
            // Appending a control that is already part of this tab does nothing, so repeated
            // appends do not duplicate it.
            if (controls.Contains(toAppend.Control)) return;
            var control = toAppend.Control;
            // A new panel is built on every append and replaces Control, so callers must re-read
            // Control after PropertyChanged.
            var panel = new StackPanel {Orientation = Orientation.Vertical};
            
            this.controls.Add(control);
            // Every control is moved into the new panel, because a WPF element can have only one
            // logical parent.
            foreach (var c in controls)
            {
                // A control appended before is still a child of the previous panel
                (c.Parent as Panel)?.Children.Remove(c);
                panel.Children.Add(c);
            }


            // A control whose DataContext is not ISettings is still shown, but it never affects
            // IsValid, IsDirty or Apply.
            var vm = toAppend.Control.DataContext as ISettings;
            if (vm != null)
            {
                vm.AreSettingsChanged += Vm_AreSettingsChanged;
                // The appended view model imports its settings here. The view model passed to the
                // constructor is not imported there.
                vm.ImportSettings();
                controlsViewModels.Add(vm);
            }

            Control = new ContentControl {Content = panel};
            OnPropertyChanged(nameof(Control));
            OnAreSettingsChangedChanged();
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(AutomationId));
        }

        /// <inheritdoc />
        public void ImportSettings()
        {
            foreach (var vm in controlsViewModels)
            {
                vm.ImportSettings();
            }
        }

        /// <inheritdoc />
        public void RefreshSettings()
        {
            foreach (var vm in controlsViewModels)
            {
                vm.RefreshSettings();
            }
        }

        private void OnAreSettingsChangedChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     The on property changed.
        /// </summary>
        /// <param name="propertyName">
        ///     The property name.
        /// </param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
