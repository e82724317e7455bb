/*
 * Base for asynchronous commands: subclasses supply CanExecute and ExecuteAsync, and the ICommand
 * Execute awaits that task without returning it.
 */
namespace Maps.Plugins.ViewModels
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;

    public abstract class AsyncCommandBase : IAsyncCommand
    {
        public abstract bool CanExecute(object parameter = null);
        public abstract Task ExecuteAsync(object parameter);

        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            // Without a WPF application, handlers run at once on the calling thread; otherwise
            // BeginInvoke queues them on the dispatcher and returns without waiting.
            if (Application.Current == null)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty))
            );
        }
    }
}
