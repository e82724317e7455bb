/*
 * Wraps a delegate as a WPF command that can show the app-starting cursor while it runs.
 * Enablement comes from the predicate when one is given, and otherwise from a flag that
 * SetCanExecute toggles. Changes are announced through the application dispatcher when one exists.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Maps.Plugins.ViewModels
{
	public class RelayCommand : ICommand
	{
		#region Fields

		private readonly Action<object> executeMethod;
		private readonly bool useHourglass;
		private readonly Predicate<object> canExecuteMethod;
		private bool canExecuteValue = true;

		#endregion // Fields

		#region Constructors

		public RelayCommand(Action<object> executeMethod)
			: this(executeMethod, null, false)
		{
		}

		public RelayCommand(Action<object> executeMethod, Predicate<object> canExecuteMethod)
			: this(executeMethod, canExecuteMethod, false)
		{ }

		public RelayCommand(Action<object> executeMethod, Predicate<object> canExecuteMethod, bool useHourglass)
		{
			if (executeMethod == null)
			{
				throw new ArgumentNullException("execute");
			}

			this.executeMethod = executeMethod;
			this.canExecuteMethod = canExecuteMethod;
			this.useHourglass = useHourglass;
		}

		#endregion // Constructors

		public bool CanExecute(object parameter)
		{
			// A supplied predicate always decides; canExecuteValue matters only when
			// canExecuteMethod is null.
			return canExecuteMethod?.Invoke(parameter) ?? canExecuteValue;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			try
			{
				if (useHourglass)
				{
					Mouse.OverrideCursor = Cursors.AppStarting;
				}
				executeMethod(parameter);
			}
			finally
			{
				// Runs even when the action throws, so the cursor override is always cleared.
				if (useHourglass)
				{
					Mouse.OverrideCursor = null;
				}
			}
		}

		protected void OnCanExecuteChanged()
		{
			if (Application.Current == null)
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				// BeginInvoke queues the event onto the UI thread, so handlers run after this call
				// returns.
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }));
			}
		}

		public void SetCanExecute(bool value)
		{
			// Setting the same value again raises nothing.
			if (canExecuteValue != value)
			{
				canExecuteValue = value;
				OnCanExecuteChanged();
			}
		}

		public void RaiseCanExecuteChanged()
		{
			// Lets predicate-based commands ask the UI to requery CanExecute.
			OnCanExecuteChanged();
		}
	}
}
