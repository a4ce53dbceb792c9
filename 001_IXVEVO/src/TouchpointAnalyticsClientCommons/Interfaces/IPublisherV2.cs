using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A publisher that can also be told that a subscriber failed to handle its notification.
    /// </summary>
    public interface IPublisherV2<T> : IPublisher<T>
    {
        void OnError(ISubscriber<T> subscriber, Exception exception);
    }
}
