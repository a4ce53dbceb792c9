namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// Receives the data files of the <see cref="IOnChangeNotificationSender"/>s it is registered with.
    /// </summary>
    public interface IOnChangeNotificationReciever
    {
        void ReceiveNotification(IOnChangeNotificationSender sender, OnChangeEventsArgs eventsArgs);
    }
}
