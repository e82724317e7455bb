/*
 * Message carrying a single activated flag that is fixed when constructed.
 */
namespace Maps.Plugins.ViewModels.Messaging
{
    public class SBFIStatusChanged
    {
        public bool Activated { get; private set; }

        public SBFIStatusChanged(bool activated)
        {
            Activated = activated;
        }
    }
}
