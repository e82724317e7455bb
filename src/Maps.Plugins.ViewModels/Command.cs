/*
 * Wraps delegates as a WPF ICommand that logs each call and runs the work on the UI dispatcher or
 * the thread pool, either queued or blocking. Each run marks IsRunning, can show a wait cursor,
 * times the work and logs a warning when it takes longer than the limit. An exception is logged
 * and shown in an error dialog instead of reaching the caller. When CanRunInParallel is false,
 * CanExecute also requires that no run is active, and changes to IsRunning re-raise
 * CanExecuteChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.LoggingService;

namespace Maps.Plugins.ViewModels
{
	public class Command : ICommand
	{
		private const long commandMaxDurationBeforeWarning = 500; // milliseconds
		private readonly Action<object> executeAction;
		private readonly Func<bool> canExecuteAction;
		private readonly Func<object, bool> canExecuteWithParamAction;

		protected virtual void execute(object parameter)
		{
			// Whole-millisecond timestamps; for example 620 ms is logged because it is over 500,
			// while exactly 500 is not.
			long startMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			this.executeAction(parameter);
			long endMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			this.LogDuration(this.Name, endMilliseconds - startMilliseconds);
		}

		protected virtual bool canExecute()
		{
			return this.canExecuteAction();
		}

		protected virtual bool canExecute(object param)
		{
			// A per-parameter predicate takes precedence; otherwise the parameterless one decides.
			if (this.canExecuteWithParamAction != null)
				return this.canExecuteWithParamAction(param);
			return this.canExecute();
		}

		public event EventHandler CanExecuteChanged;

		public string Name { get; protected set; }

		private bool isRunning;

		public bool IsRunning
		{
			get => isRunning;
			protected set
			{
				isRunning = value;
				// Bound controls only need re-querying when IsRunning takes part in CanExecute.
				if (!this.CanRunInParallel)
					RaiseCanExecuteChanged();
			}
		}

		public bool ShowWaitCursor { get; set; }
		public bool CanRunInParallel { get; set; } = true;
		public bool IsExecutedOnUiThread { get; set; } = true;
		public bool IsAsynchronous { get; set; } = true;

		public bool CanExecute(object parameter)
		{
			var result = canExecute(parameter);
			if (!this.CanRunInParallel)
				result &= !this.IsRunning;
			return result;
		}

		public void RaiseCanExecuteChanged()
		{
			// Without a WPF application the event is raised at once; otherwise it is queued so
			// handlers run on the dispatcher thread.
			if (Application.Current == null)
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }));
			}
		}

		public virtual void Execute(object parameter)
		{
			UiLog.LogUiAction($"[Command Execute] Name={Name}, parameter={parameter}", "Command");
			if (IsExecutedOnUiThread)
			{
				var dispatcherService = MapsServices.GetService<IDispatcherService>();
				// BeginInvoke returns at once, while Invoke blocks the caller until DoExecute
				// finishes.
				if(IsAsynchronous)
					dispatcherService.BeginInvoke((Action<object>)DoExecute, parameter);
				else
					dispatcherService.Invoke((Action<object>)DoExecute, parameter);
				return;
			}

			var task = Task.Factory.StartNew(() => DoExecute(parameter), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
			// Exceptions from execute are caught inside DoExecute, so Wait only blocks and does
			// not rethrow them.
			if (!IsAsynchronous)
				task.Wait();
		}

		private void DoExecute(object parameter)
		{
			IsRunning = true;
			if (ShowWaitCursor)
				SetCursor();
			try
			{
				execute(parameter);
			}
			catch (Exception ex)
			{
				Log.Error("Exception during " + this.Name + ".", ex);
				var dialogService = MapsServices.GetService<IDialogService>();
				dialogService.ShowMessage("Error", ex.Message, ButtonPreset.OK, DialogIcon.Error);
			}
			finally
			{
				if (this.ShowWaitCursor)
					this.UnsetCursor();
				// Reset in finally so a failed run does not leave the command permanently disabled
				// when parallel runs are off.
				this.IsRunning = false;
			}
		}

		private Command(string name, Action<object> executeAction, Func<bool> canExecuteAction)
		{
			Name = name;
			this.executeAction = executeAction;
			this.canExecuteAction = canExecuteAction;
		}

		private Command(string name, Action<object> executeAction, Func<object, bool> canExecuteWithParamAction)
		{
			Name = name;
			this.executeAction = executeAction;
			this.canExecuteWithParamAction = canExecuteWithParamAction;
		}

		/// <summary>
		/// Leaves every delegate null, so a subclass built this way must override execute and
		/// canExecute.
		/// </summary>
		protected Command()
		{ }

		public static Command CreateCommand(string name, Action<object> execute, Func<bool> canExecute = null)
		{
			// A missing predicate means the command is always enabled.
			if (canExecute == null)
				canExecute = () => true;
			return new Command(name, execute, canExecute);
		}

		public static Command CreateCommand(string name, Action<object> execute, Func<object, bool> canExecuteWithParam)
		{
			if(canExecuteWithParam == null)
				canExecuteWithParam = param => true;
			return new Command(name, execute, canExecuteWithParam);
		}

		private void SetCursor()
		{
			// From a worker the cursor is only queued: a caller that waits on the UI thread would block Invoke
			if (Application.Current?.Dispatcher.CheckAccess() == false)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = Cursors.Wait; }));
				return;
			}
			Application.Current?.Dispatcher.Invoke(() =>
			{
				Mouse.OverrideCursor = Cursors.Wait;
			});
		}

		private void UnsetCursor()
		{
			// Mirrors SetCursor so clearing the cursor cannot deadlock either.
			if (Application.Current?.Dispatcher.CheckAccess() == false)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
				return;
			}
			Application.Current?.Dispatcher.Invoke(() =>
			{
				Mouse.OverrideCursor = null;
			});
		}

		private void LogDuration(string identifier, long milliseconds)
		{
			if (milliseconds > commandMaxDurationBeforeWarning)
				Log.Warning($"Time to execute {identifier} : {milliseconds}ms");
		}

	}
}
