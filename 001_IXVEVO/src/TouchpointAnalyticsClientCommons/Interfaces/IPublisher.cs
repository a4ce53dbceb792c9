namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A source of notifications; each attached subscriber is notified once per <see cref="Notify"/>.
    /// </summary>
    public interface IPublisher<T>
    {
        void Attach(ISubscriber<T> subscriber);
        void Detach(ISubscriber<T> subscriber);
        void Notify();
    }
}
