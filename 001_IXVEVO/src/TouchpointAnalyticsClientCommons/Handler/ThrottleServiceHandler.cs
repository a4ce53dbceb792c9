using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Throttling of the scheduled Core runs, from the configuration: with "service.throttle.enable" on, a
    /// run is put off once a day by "service.throttle.delayMinutes" minutes, unless that would move it to or
    /// past the last hour of the day's window.
    /// </summary>
    public class ThrottleServiceHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ThrottleServiceHandler));
        private DateTime _delayedOn = DateTime.MinValue;

        public bool Enable => TaConfigurationFile.Instance.ReadBool("service.throttle.enable") ?? false;

        public int DelayMinutes => TaConfigurationFile.Instance.ReadInt("service.throttle.delayMinutes") ?? 0;

        /// <summary>
        /// True when the run due at <paramref name="scheduleDateTime"/> must be moved; it is then set to the
        /// new time. <paramref name="lastHour"/> is the hour of the day the run must start before.
        /// </summary>
        public bool ScheduleNextTimeRequired(ref DateTime scheduleDateTime, int lastHour, bool includeThrottleDelay)
        {
            if (!includeThrottleDelay || DelayMinutes <= 0 || _delayedOn == scheduleDateTime.Date)
            {
                return false;
            }
            DateTime delayed = scheduleDateTime.AddMinutes(DelayMinutes);
            if (delayed.Date != scheduleDateTime.Date || delayed.Hour >= lastHour)
            {
                LOG.Debug($"A delay of {DelayMinutes} minute(s) would pass {lastHour}:00; the run is not delayed");
                return false;
            }
            _delayedOn = scheduleDateTime.Date;
            LOG.Info($"Run throttled from {scheduleDateTime:yyyy-MM-dd HH:mm:ss} to {delayed:yyyy-MM-dd HH:mm:ss}");
            scheduleDateTime = delayed;
            return true;
        }
    }
}
