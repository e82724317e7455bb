/*
 * Adapts synchronous and asynchronous delegates of several shapes into one asynchronous command
 * that runs its work on the thread pool. Each public constructor first runs the private one, which
 * sets up a nested cancel command, the availability check and the cursor option, and then wraps
 * its delegate as a function of parameter and cancellation token. ExecuteAsync signals the cancel
 * command and starts the work with that command's token. It keeps the running task in Execution,
 * so CanExecute reports false until the task completes, and in a finally block it signals
 * completion and restores the cursor. Disposing the command disposes the cancel command.
 */
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Maps.Plugins.ViewModels
{
    public class MapsAsyncCommand :
        AsyncCommandBase,
        INotifyPropertyChanged,
        IMapsAsyncCommand,
        IDisposable
    {
        /// <summary>
        /// The single stored shape for every constructor; the wrappers drop whichever parameter or
        /// token their delegate does not take.
        /// </summary>
        private readonly Func<object, CancellationToken, Task> executionTask;
        private readonly CancelAsyncCommand cancelCommand;
        private readonly Func<bool> canExecute;
        private readonly bool useWaitCursor;
        private bool disposed;

        public MapsAsyncCommand(Func<object, CancellationToken, Task> executionTask, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            this.executionTask = executionTask;
        }

        public MapsAsyncCommand(Func<object, Task> executionTask, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            this.executionTask = (obj, ct) => executionTask(obj);
        }

        public MapsAsyncCommand(Func<CancellationToken, Task> executionTask, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            this.executionTask = (obj, ct) => executionTask(ct);
        }

        /// <summary>
        /// Constructors without a canExecute argument pass an always-true check.
        /// </summary>
        public MapsAsyncCommand(Func<CancellationToken, Task> executionTask, string name, bool useWaitCursor = false)
            : this(() => true, name, useWaitCursor)
        {
            this.executionTask = (obj, ct) => executionTask(ct);
        }

        public MapsAsyncCommand(Func<Task> executionTask, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            this.executionTask = (obj, ct) => executionTask();
        }

        public MapsAsyncCommand(Func<Task> executionTask, string name, bool useWaitCursor = false)
            : this(() => true, name, useWaitCursor)
        {
            this.executionTask = (obj, ct) => executionTask();
        }

        /// <summary>
        /// Synchronous actions are wrapped to return a completed task. Because ExecuteAsync runs
        /// the wrapper through Task.Run, they still execute on a pool thread, not the caller's.
        /// </summary>
        public MapsAsyncCommand(Action<object> execute, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            executionTask = (obj, ct) =>
            {
                execute(obj);
                return Task.CompletedTask;
            };
        }

        public MapsAsyncCommand(Action<object> execute, string name, bool useWaitCursor = false)
            : this(() => true, name, useWaitCursor)
        {
            executionTask = (obj, ct) =>
            {
                execute(obj);
                return Task.CompletedTask;
            };
        }

        public MapsAsyncCommand(Action execute, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            executionTask = (obj, ct) =>
            {
                execute();
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// The token is handed to the action, so cancellation stops the action only if the action
        /// checks the token itself.
        /// </summary>
        public MapsAsyncCommand(Action<object, CancellationToken> execute, Func<bool> canExecute, string name, bool useWaitCursor = false)
            : this(canExecute, name, useWaitCursor)
        {
            executionTask = (obj, ct) =>
            {
                execute(obj, ct);
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// A null canExecute becomes always-true. Subscribing to the cancel command means every
        /// change in cancel availability also raises this command's CanExecuteChanged.
        /// </summary>
        private MapsAsyncCommand(Func<bool> canExecute, string name, bool useWaitCursor)
        {
            cancelCommand = new CancelAsyncCommand();
            cancelCommand.CanExecuteChanged += CancelCommand_CanExecuteChanged;
            this.canExecute = canExecute ?? (() => true);
            this.useWaitCursor = useWaitCursor;
            Name = name;
        }

        private void CancelCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            RaiseCanExecuteChanged();
        }


        public override async Task ExecuteAsync(object parameter)
        {
            try
            {
                if (useWaitCursor)
                {
                    SetCursor();
                }

                // Must come before Task.Run: if a previous run was canceled, this swaps in a fresh
                // token source so the new work does not start already canceled.
                cancelCommand.NotifyCommandStarting();
                Log.Trace(this, $"[AsyncCommand Execute] Name={Name}, parameter={parameter}");
                // Task.Run with an async delegate returns a task that completes when the inner
                // task does, so Execution tracks the whole operation. Assigning it before raising
                // CanExecuteChanged lets CanExecute already report false.
                Execution = Task.Run(() => executionTask(parameter, cancelCommand.Token));
                RaiseCanExecuteChanged();
                // Awaiting rethrows any exception from the work to the caller; the finally block
                // still resets state.
                await Execution;
            }
            finally
            {
                cancelCommand.NotifyCommandFinished();
                RaiseCanExecuteChanged();
                if (useWaitCursor)
                {
                    UnsetCursor();
                }
            }
        }

        public ICommand CancelCommand
        {
            get { return cancelCommand; }
        }

        public string Name { get; }

        public override bool CanExecute(object parameter)
        {
            // Blocks reentry while a run is in progress, whether it ends by succeeding, faulting
            // or being canceled, and then defers to the supplied check.
            return (Execution == null || Execution.IsCompleted) && canExecute();
        }

        public Task Execution { get; private set; }

        private void SetCursor()
        {
            // Queued with BeginInvoke, so the cursor changes when the dispatcher reaches the
            // request rather than before the work starts. Skipped when there is no WPF
            // application.
            Application.Current?.Dispatcher.BeginInvoke((Action) (() => { Mouse.OverrideCursor = Cursors.Wait; }));
        }

        private void UnsetCursor()
        {
            Application.Current?.Dispatcher.BeginInvoke((Action) (() => { Mouse.OverrideCursor = null; }));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region IDisposable Implementation

        /// <summary>
        /// Offers cancellation of the running work as a separate bindable command. It can execute
        /// only between NotifyCommandStarting and NotifyCommandFinished, and only until
        /// cancellation is requested.
        /// </summary>
        private sealed class CancelAsyncCommand : ICommand,
            IDisposable
        {
            private CancellationTokenSource cts = new CancellationTokenSource();
            private bool commandExecuting;
            private bool disposed;

            public CancellationToken Token => cts.Token;

            public void NotifyCommandStarting()
            {
                commandExecuting = true;
                // An uncanceled source is reused across runs; only a canceled one is replaced. A
                // run canceled earlier therefore does not leave the next run with a canceled
                // token.
                if (!cts.IsCancellationRequested)
                return;

                cts = new CancellationTokenSource();
                RaiseCanExecuteChanged();
            }

            public void NotifyCommandFinished()
            {
                commandExecuting = false;
                RaiseCanExecuteChanged();
            }

            bool ICommand.CanExecute(object parameter)
            {
                return commandExecuting && !cts.IsCancellationRequested;
            }

            void ICommand.Execute(object parameter)
            {
                // Raising the event after cancelling lets bound controls disable the cancel
                // action, since CanExecute now reports false.
                cts.Cancel();
                RaiseCanExecuteChanged();
            }

            private void RaiseCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler CanExecuteChanged;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Disposal clears the source, so Token and CanExecute can no longer be used
            /// afterwards.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }

                if (disposing)
                {
                    cts.Dispose();

                }
                cts = null;

                disposed = true;
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Repeat calls return early, and only an explicit Dispose releases the cancel command.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                cancelCommand?.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
