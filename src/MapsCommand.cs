/*
 * Wraps a synchronous action as a WPF command that runs on the UI thread when an application
 * exists. Availability comes from either a parameterless check or a parameter-taking one, and the
 * parameter-taking one wins when supplied. An optional wait cursor is set before the action and
 * cleared afterwards, even if the action throws.
 */
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using System;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace Maps.Plugins.ViewModels
{
    public class MapsCommand : IMapsCommand
    {
        #region Fields

        private readonly Func<bool> canExecute;
        private readonly Func<object, bool> canExecuteWithParamAction;

        private readonly Action<object> execute;
        private readonly bool useWaitCursor;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Delegates to the next constructor with an always-true check.
        /// </summary>
        public MapsCommand(Action<object> execute, string name = "", bool useWaitCursor = false) : this(execute, () => true, name, useWaitCursor)
        {
        }

        public MapsCommand(Action<object> execute, Func<bool> canExecute, string name = "", bool useWaitCursor = false)
        {
            Name = name;
            // A null action is rejected at construction, so Execute never has to test for it.
            this.execute = execute ?? throw new ArgumentNullException("execute");
            this.canExecute = canExecute ?? (() => true);
            this.useWaitCursor = useWaitCursor;
        }

        /// <summary>
        /// The check may be null here. CanExecute then falls through to the parameterless field,
        /// which this constructor leaves unset, and returns true.
        /// </summary>
        public MapsCommand(Action<object> execute, Func<object, bool> canExecute,
            string name = "", bool useWaitCursor = false)
        {
            Name = name;
            this.execute = execute ?? throw new ArgumentNullException("execute");
            this.canExecuteWithParamAction = canExecute;
            this.useWaitCursor = useWaitCursor;
        }

        #endregion Constructors

        #region ICommand implementation

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual bool CanExecute(object parameter)
        {
            // The parameter-taking check takes priority over the parameterless one.
            if (canExecuteWithParamAction != null)
            {
                return canExecuteWithParamAction.Invoke(parameter);
            }
            return canExecute?.Invoke() ?? true;
        }

        /// <summary>
        /// Passes a null parameter, which also selects the shorter trace message.
        /// </summary>
        public virtual void Execute()
        {
            Execute(null);
        }

        public virtual void Execute(object parameter)
        {
            try
            {
                Log.Trace(this, parameter == null ? $"[Command Execute] Name={Name}" : $"[Command Execute] Name={Name}, parameter={parameter}");
                if (useWaitCursor)
                {
                    SetCursor();
                }

                // This guard allows the unit test that covers this to complete.
                // When we're running in a unit test we won't be bound to any data
                // that will send commands back to here.  In production, application
                // will always be valid because our views are bound to us in our 
                // DataTemplate resources.
                if (Application.Current == null)
                {
                    execute(parameter);
                }
                else
                {
                    // Dispatcher.Invoke blocks until the action has run on the UI thread, or runs
                    // it directly when already on that thread. Exceptions therefore reach the
                    // caller, and the finally block runs after the action.
                    Application.Current.Dispatcher.Invoke(execute, parameter);
                }
            }
            finally
            {
                if (useWaitCursor)
                {
                    UnsetCursor();
                }
            }
        }

        public event EventHandler CanExecuteChanged;

        #endregion ICommand implementation

        #region Public Properties

        /// <summary>
        /// Command name for debugging
        /// </summary>
        public string Name { get; protected set; }

        #endregion Public Properties

        #region Extra functions

        /// <summary>
        /// Raised through BeginInvoke so that handlers, usually WPF controls, run on the UI thread
        /// whichever thread calls this. Without an application the event is raised synchronously.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke((Action) (() => CanExecuteChanged?.Invoke(this, EventArgs.Empty)));
            }
            else
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion Extra functions

        private void SetCursor()
        {
            // Set with a blocking Invoke so the wait cursor is in place before the action starts;
            // clearing it uses BeginInvoke and is queued behind it.
            Application.Current?.Dispatcher.Invoke((Action) (() => { Mouse.OverrideCursor = Cursors.Wait; }));
        }

        private void UnsetCursor()
        {
            Application.Current?.Dispatcher.BeginInvoke((Action) (() => { Mouse.OverrideCursor = null; }));
        }
    }
}
