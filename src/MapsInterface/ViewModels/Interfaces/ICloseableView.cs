/*
 * Contract for a view that a view model can ask to close.
 */
namespace Maps.Plugins.ViewModels.Interfaces
{
    public interface ICloseableView
    {
        void CloseView();
    }
}
