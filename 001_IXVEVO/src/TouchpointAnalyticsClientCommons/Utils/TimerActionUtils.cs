using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Runs an action on a timer: first after <c>dueTime</c>, then every <c>period</c>, from <see cref="Start"/>
    /// until <see cref="Stop"/>. The action runs under <c>syncLock</c> when one is given; an exception from it
    /// is logged and the timer goes on.
    /// </summary>
    public class TimerActionUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TimerActionUtils));
        private readonly TimeSpan _dueTime;
        private readonly TimeSpan _period;
        private readonly Action _action;
        private readonly object _syncLock;
        private readonly Timer _timer;

        public TimerActionUtils(TimeSpan dueTime, TimeSpan period, Action action, object syncLock = null, bool start = false)
        {
            _dueTime = dueTime;
            _period = period;
            _action = action;
            _syncLock = syncLock;
            _timer = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
            if (start)
            {
                Start();
            }
        }

        public void Start()
        {
            _timer.Change(_dueTime, _period);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Run()
        {
            try
            {
                if (_syncLock == null)
                {
                    _action?.Invoke();
                    return;
                }
                lock (_syncLock)
                {
                    _action?.Invoke();
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Timer action failed :: {ex.Message}");
            }
        }
    }
}
