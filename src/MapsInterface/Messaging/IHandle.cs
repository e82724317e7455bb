/*
 * A non-generic marker interface plus a generic form handling one message type.
 */
namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }
}
