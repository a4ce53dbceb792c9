using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// Receives the scheduled cloud jobs (see <see cref="OnJobServiceFactory"/>): the job notification action runs
    /// with the job document. Registering the action starts listening for jobs.
    /// </summary>
    public class ScheduledJobHandler
    {
        private Action<string> _iotJobNotificationAction;

        internal ScheduledJobHandler()
        {
        }

        public void RegisterIoTJobNotificationAction(Action<string> action)
        {
            _iotJobNotificationAction = action;
            OnJobServiceFactory.Instance.StartListening();
        }

        internal void OnJob(string jobPayload)
        {
            _iotJobNotificationAction?.Invoke(jobPayload);
        }
    }
}
