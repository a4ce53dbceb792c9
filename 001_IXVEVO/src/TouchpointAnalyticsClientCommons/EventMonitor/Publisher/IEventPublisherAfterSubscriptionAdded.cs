namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    /// <summary>
    /// A publisher with work to do once a subscription was added.
    /// </summary>
    public interface IEventPublisherAfterSubscriptionAdded
    {
        void RunAfterSubscriptionAdded();
    }
}
