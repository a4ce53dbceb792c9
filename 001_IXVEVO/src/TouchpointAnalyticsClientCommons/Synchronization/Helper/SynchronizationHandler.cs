using System;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Synchronization.Helper
{
    /// <summary>
    /// A monitor lock on an owner object that is waited for at most a given time. A release by a thread
    /// that did not get the lock (the wait timed out) does nothing.
    /// </summary>
    public class SynchronizationHandler
    {
        private readonly object _owner;

        public SynchronizationHandler(object owner)
        {
            _owner = owner ?? new object();
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for the lock; true when it was taken.
        /// </summary>
        public bool MonitorAcquire(TimeSpan timeout)
        {
            return Monitor.TryEnter(_owner, timeout);
        }

        public void MonitorRelease()
        {
            if (Monitor.IsEntered(_owner))
            {
                Monitor.Exit(_owner);
            }
        }
    }
}
