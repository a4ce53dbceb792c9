/*
 * One-time jobs from the factory's listener are stored once per job id and announced through
 * callbacks set by the code that registers them. Each action field holds one callback, so a later
 * registration replaces the earlier one, and either registration starts the shared listener. A
 * withdrawal only forwards its shadow name and job id; nothing is removed from the table here.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// Receives the one-time cloud jobs (see <see cref="OnJobServiceFactory"/>): a new job is kept as a NEW row of
    /// <see cref="IoTJobResponseTable"/> and the job notification action runs; a withdrawn job runs the dispatch
    /// action with its shadow name and job id. Registering an action starts listening for jobs.
    /// </summary>
    public class OneTimeJobHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OneTimeJobHandler));
        private Action _iotJobNotificationAction;
        private Action<string, string> _dispatchJobNotificationAction;

        internal OneTimeJobHandler()
        {
        }

        public void RegisterIoTJobNotificationAction(Action action)
        {
            _iotJobNotificationAction = action;
            // Called on every registration, but the factory connects only while it has no
            // connection, so later calls do nothing.
            OnJobServiceFactory.Instance.StartListening();
        }

        public void RegisterDispatchJobNotificationAction(Action<string, string> action)
        {
            _dispatchJobNotificationAction = action;
            OnJobServiceFactory.Instance.StartListening();
        }

        internal void OnJob(string shadowName, string jobId, JObject desired)
        {
            // A job id that the caching manager already holds a desired payload for is not stored
            // again, so a job delivered twice gives one row.
            if (JobServiceCachingBinManager.Instance.GetIoTJobDesiredPayload(jobId) != null)
            {
                LOG.Info($"Job {jobId} is already known");
            }
            else
            {
                var job = new IoTJobResponseTable
                {
                    ShadowName = shadowName,
                    JobId = jobId,
                    JobStatus = IoTJobResponseStatus.NEW,
                    JobServiceKey = desired.Value<string>("serviceKey"),
                    JobType = desired.Value<string>("jobType"),
                    JobResponse = desired.ToString(Formatting.None)
                };
                // The result is only logged: a failed insert still reaches the notification below.
                bool stored = typeof(IoTJobResponseTable).GetSqliteDataTableAttribute().AddEvents(job);
                LOG.Info($"Job {jobId} ({job.JobType}) on shadow '{shadowName}' received; stored: {stored}");
            }
            // This runs for known jobs too, so listeners hear of every delivery; it does nothing
            // until an action is registered.
            _iotJobNotificationAction?.Invoke();
        }

        internal void OnDispatch(string shadowName, string jobId)
        {
            LOG.Info($"Job {jobId} on shadow '{shadowName}' withdrawn");
            _dispatchJobNotificationAction?.Invoke(shadowName, jobId);
        }
    }
}
