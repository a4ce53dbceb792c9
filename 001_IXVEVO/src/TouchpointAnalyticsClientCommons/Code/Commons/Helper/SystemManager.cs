using System;
using System.Threading;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Whether the program is still running: waits made through it end early once <see cref="Stop"/>
    /// was called.
    /// </summary>
    public sealed class SystemManager
    {
        private static readonly Lazy<SystemManager> _instance = new Lazy<SystemManager>(() => new SystemManager());
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        private SystemManager()
        {
        }

        public static SystemManager Instance => _instance.Value;

        public bool IsStopping => _stopped.WaitOne(0);

        /// <summary>
        /// Sleeps <paramref name="milliseconds"/>, or less if the program stops meanwhile; no sleep once it
        /// stopped.
        /// </summary>
        public void SleepIfNotRunning(int milliseconds)
        {
            if (milliseconds > 0)
            {
                _stopped.WaitOne(milliseconds);
            }
        }

        /// <summary>
        /// Sleeps <paramref name="duration"/>; throws when the program stops meanwhile, i.e. the sleep was
        /// interrupted.
        /// </summary>
        public void SleepIfNotRunning(TimeSpan duration)
        {
            if (_stopped.WaitOne(duration))
            {
                throw new OperationCanceledException("The sleep was interrupted: the program is stopping");
            }
        }

        /// <summary>
        /// True while the Core may go on with its run; false once the system is shutting down (Stop was
        /// called).
        /// </summary>
        public bool NotifyCoreStatus()
        {
            return !IsStopping;
        }

        public void Stop()
        {
            _stopped.Set();
        }
    }
}
