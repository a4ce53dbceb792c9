namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    /// <summary>
    /// A publisher with work to do once a subscription was removed.
    /// </summary>
    public interface IEventPublisherAfterSubscriptionRemoved
    {
        void RunAfterSubscriptionRemoved();
    }
}
