namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Receives the notifications of a publisher.
    /// </summary>
    public interface ISubscriber<T>
    {
        void Notified(IPublisher<T> publisher);
    }
}
