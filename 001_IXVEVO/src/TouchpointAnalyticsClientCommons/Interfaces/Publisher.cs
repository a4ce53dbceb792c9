/*
 * Keeps a list of subscribers and calls each one's Notified in turn whenever Notify runs. Attach
 * ignores null, Detach removes a subscriber, and both hold the lock on the list. Notify copies the
 * list under that lock and then works on the copy. A failing subscriber is logged as a warning.
 * OnCompleted only writes a debug line, and subclasses may override it. Name is the runtime class
 * name unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// The subscriber list of a publisher: a subscriber attached twice is notified once, and one that
    /// fails does not keep the others from being notified.
    /// </summary>
    public abstract class Publisher<T> : IPublisher<T>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Publisher<T>));
        /// <summary>
        /// Every read and write of this list locks on the list itself.
        /// </summary>
        private readonly List<ISubscriber<T>> _subscribers = new List<ISubscriber<T>>();

        public virtual string Name => GetType().Name;

        public void Attach(ISubscriber<T> subscriber)
        {
            lock (_subscribers)
            {
                if (subscriber != null && !_subscribers.Contains(subscriber)) _subscribers.Add(subscriber);
            }
        }

        public void Detach(ISubscriber<T> subscriber)
        {
            lock (_subscribers) _subscribers.Remove(subscriber);
        }

        public virtual void OnCompleted(ISubscriber<T> subscriber)
        {
            LOG.Debug($"{subscriber?.GetType().Name} handled the notification of {Name}");
        }

        public virtual void Notify()
        {
            ISubscriber<T>[] subscribers;
            // Subscriber code runs on this copy, with no lock held, so an Attach or Detach made
            // from inside Notified takes effect at the next Notify.
            lock (_subscribers) subscribers = _subscribers.ToArray();
            foreach (ISubscriber<T> subscriber in subscribers)
            {
                try
                {
                    subscriber.Notified(this);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not its stack trace.
                    LOG.Warn($"{subscriber.GetType().Name} failed on the notification of {typeof(T).Name} :: {ex.Message}");
                }
            }
        }
    }
}
