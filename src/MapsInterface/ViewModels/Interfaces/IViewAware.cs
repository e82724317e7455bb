/*
 * Lets a view model receive a view that it can later close.
 */
namespace Maps.Plugins.ViewModels.Interfaces
{
    public interface IViewAware
    {
        void RegisterCloseableView(ICloseableView viewAware);
    }
}
