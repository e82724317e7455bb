/*
 * Message hub contract: objects subscribe or unsubscribe, and Publish takes a caller-chosen
 * marshalling action.
 */
namespace Maps.Plugins.ViewModels.Messaging
{
    using System;

    public interface IEventAggregator
    {
        bool HandlerExistsFor(Type messageType);

        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        void Publish(object message, Action<Action> marshal);
    }
}
