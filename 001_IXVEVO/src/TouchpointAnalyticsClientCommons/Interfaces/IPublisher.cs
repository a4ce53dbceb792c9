namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A source of notifications; each attached subscriber is notified once per <see cref="Notify"/>.
    /// </summary>
    public interface IPublisher<T>
    {
        string Name { get; }

        void Attach(ISubscriber<T> subscriber);
        void Detach(ISubscriber<T> subscriber);
        void Notify();

        /// <summary>A subscriber reports that it has handled the notification.</summary>
        void OnCompleted(ISubscriber<T> subscriber);
    }
}
