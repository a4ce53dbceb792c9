/*
 * A singleton publisher that calls Notify on a repeating timer, so subscribers look at their state
 * again on a fixed cadence. The interval is read once, when Instance is first used. Later changes
 * to the setting do not alter the running timer.
 */
using System;
using System.Timers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver
{
    /// <summary>
    /// Notifies its subscribers every "service.configResolverIntervalMinutes" minutes (default 60), so that
    /// what the collection rules decide is looked at again even when no configuration changed.
    /// </summary>
    public class PeriodicConfigResolverNotifier : Publisher<PeriodicConfigResolverNotifier>
    {
        private const int DEFAULT_INTERVAL_MINUTES = 60;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PeriodicConfigResolverNotifier));
        private static readonly Lazy<PeriodicConfigResolverNotifier> _instance =
            new Lazy<PeriodicConfigResolverNotifier>(() => new PeriodicConfigResolverNotifier());

        private readonly Timer _timer;

        public static PeriodicConfigResolverNotifier Instance => _instance.Value;

        private PeriodicConfigResolverNotifier()
        {
            int minutes = TaConfigurationFile.Instance.ReadInt("service.configResolverIntervalMinutes") ?? DEFAULT_INTERVAL_MINUTES;
            // A System.Timers.Timer interval must be positive, so zero or negative settings fall
            // back to the default. For example, -5 becomes 60 minutes, or 3,600,000 ms.
            if (minutes <= 0)
            {
                minutes = DEFAULT_INTERVAL_MINUTES;
            }
            // AutoReset keeps the timer firing. Elapsed runs on a thread-pool thread, so Notify is
            // called off the caller's thread.
            _timer = new Timer(TimeSpan.FromMinutes(minutes).TotalMilliseconds) { AutoReset = true };
            _timer.Elapsed += (sender, args) =>
            {
                LOG.Debug("Periodic notification of the configuration resolver");
                Notify();
            };
            _timer.Start();
            LOG.Info($"Notifying every {minutes} minute(s)");
        }
    }
}
