namespace Maps.Plugins.ViewModels.Messaging
{
    public static class EventAggregatorExtensions
    {
        /// <summary>
        /// Publishes a message to the subscribers on the thread that calls this method.
        /// </summary>
        public static void PublishOnCurrentThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, action => action());
        }
    }
}
