using System;
using System.Globalization;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// Goes off periodically. The settings are the period as a time span ("00:15:00" = every 15
    /// minutes); the first firing comes one period after <see cref="Start"/>.
    /// </summary>
    public class TimeTrigger : Trigger
    {
        private readonly object _lock = new object();
        private Timer _timer;

        public TimeTrigger(string settings) : base(settings)
        {
            Period = TimeSpan.Parse(settings, CultureInfo.InvariantCulture);
            if (Period <= TimeSpan.Zero)
            {
                throw new ArgumentException("The period of a time trigger must be positive: " + settings);
            }
        }

        public TimeSpan Period { get; }

        public override void Start()
        {
            lock (_lock)
            {
                if (_timer == null)
                {
                    _timer = new Timer(_ => Fire(), null, Period, Period);
                }
            }
        }

        public override void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
