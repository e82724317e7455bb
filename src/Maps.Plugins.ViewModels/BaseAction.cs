/*
 * Wraps a named command as an action button whose tooltip is recomputed on every read from an
 * optional delegate. After Initialize subscribes to the command, each CanExecuteChanged raises
 * PropertyChanged for ToolTip so bindings re-read it; Cleanup removes that subscription.
 */
namespace Maps.Plugins.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;
    using Maps.Plugins.Interfaces.Controls;

    public abstract class BaseAction : IAction
    {
        private Func<string> getToolTip;

        public string ActionName { get; }

        public ICommand Action { get; }

        public string ToolTip
        {
            get
            {
                return GenerateToolTip();
            }
        }

        public string UniqueName
        {
            get 
            {
                // Appends a fixed suffix, so ActionName "Zoom" gives "Zoom_ActionButton".
                return ActionName + "_ActionButton";
            }
        }

        protected BaseAction(string actionName, ICommand action, Func<string> getToolTip=null)
        {
            this.ActionName = actionName;
            this.Action = action;
            this.getToolTip = getToolTip;
        }

        public virtual void Initialize()
        {
            Action.CanExecuteChanged += OnCanExecuteChanged;
        }

        public virtual void Cleanup()
        {
            Action.CanExecuteChanged -= OnCanExecuteChanged;
        }

        /// <summary>
        /// Subclasses may override to build the text; the default returns null when no delegate was
        /// given.
        /// </summary>
        protected virtual string GenerateToolTip()
        {
            if (getToolTip != null)
            {
                return getToolTip();
            }

            return null;
        }

        private void OnCanExecuteChanged(object sender, EventArgs args)
        {
            // The name is passed explicitly because CallerMemberName here would supply this
            // handler's name, not ToolTip.
            OnPropertyChanged("ToolTip");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
