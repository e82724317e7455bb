namespace Maps.Plugins.ViewModels
{
    using System.Threading.Tasks;
    using System.Windows.Input;

    /// <summary>
    /// Interface for asynchronous commands based on the <see cref="ICommand"/> implementation.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        /// <summary>
        /// Executes the command asynchronously.
        /// </summary>
        /// <param name="parameter">
        /// Parameter passed to the command.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> representing an asynchronous operation.
        /// </returns>
        Task ExecuteAsync(object parameter);
    }
}
