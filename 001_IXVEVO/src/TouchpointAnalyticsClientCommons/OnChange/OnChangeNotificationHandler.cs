namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// The signature of <see cref="IOnChangeNotificationSender.SendNotification"/>: the sender and the data
    /// files it has written.
    /// </summary>
    public delegate void OnChangeNotificationHandler(IOnChangeNotificationSender sender, OnChangeEventsArgs eventsArgs);
}
