using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations
{
    /// <summary>
    /// Keeps the scheduled cloud jobs (by job id) and hands each one to its plug-in when it is due, through
    /// <see cref="CloudOperationsOrchestrator.CloudOperationsActions"/>. A job document is the job's JSON with "id",
    /// "jobType", "serviceKey", "shadowName" and <c>"schedule": {"startTime": UTC time (now when absent),
    /// "intervalMinutes": minutes between runs (0 or absent: one run)}</c>. The jobs are kept (encrypted) in
    /// ScheduledJobs.dat of the OnJobService data folder; a due job waits while no forward action is attached.
    /// </summary>
    public sealed class CloudOperationsJobSchedulerManager : ICloudOperationsServiceProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudOperationsJobSchedulerManager));
        private static readonly Lazy<CloudOperationsJobSchedulerManager> _instance =
            new Lazy<CloudOperationsJobSchedulerManager>(() => new CloudOperationsJobSchedulerManager());

        private readonly object _lock = new object();
        private readonly TimerActionUtils _timer;
        private List<ScheduledJob> _jobs;

        private CloudOperationsJobSchedulerManager()
        {
            _timer = new TimerActionUtils(TimeSpan.Zero, TimeSpan.FromMinutes(1), Execute);
        }

        public static CloudOperationsJobSchedulerManager Instance => _instance.Value;

        public string Name => nameof(CloudOperationsJobSchedulerManager);

        private static FileInfo JobsFile => new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.OnJobServiceDirInfo.FullName, "ScheduledJobs.dat"));

        /// <summary>Starts checking for due jobs every minute.</summary>
        public void Start()
        {
            _timer.Start();
        }

        /// <summary>Hands each due job to its plug-in; a job with an interval is due again that many minutes later.</summary>
        public void Execute()
        {
            List<ScheduledJob> due;
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                due = Jobs().Where(j => j.NextRunUtc.HasValue && j.NextRunUtc.Value <= now).ToList();
            }
            foreach (ScheduledJob job in due)
            {
                try
                {
                    if (!CloudOperationsOrchestrator.Instance.CloudOperationsActions.ForwardScehduleJobToPlugin(job.Payload))
                    {
                        LOG.Debug($"No forward action for the due job {job.JobId}; it waits");
                        return;
                    }
                    LOG.Info($"Scheduled job {job.JobId} ({job.JobType}) handed to its plug-in");
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to hand the scheduled job {job.JobId} to its plug-in :: {ex.Message}");
                }
                lock (_lock)
                {
                    if (job.IntervalMinutes > 0)
                    {
                        DateTime now = DateTime.UtcNow;
                        while (job.NextRunUtc.Value <= now) job.NextRunUtc = job.NextRunUtc.Value.AddMinutes(job.IntervalMinutes);
                    }
                    else
                    {
                        job.NextRunUtc = null;
                    }
                    Save();
                }
            }
        }

        /// <summary>
        /// Schedules the job of the document (in place of a job of the same id); false when the document has no id or
        /// job type.
        /// </summary>
        public bool ProcessJob(string jobPayload)
        {
            try
            {
                JObject document = JObject.Parse(jobPayload);
                var schedule = document["schedule"] as JObject;
                var job = new ScheduledJob
                {
                    JobId = document.Value<string>("id"),
                    JobType = document.Value<string>("jobType"),
                    ServiceKey = document.Value<string>("serviceKey"),
                    ShadowName = document.Value<string>("shadowName"),
                    Payload = jobPayload,
                    NextRunUtc = schedule?["startTime"]?.ToObject<DateTime?>()?.ToUniversalTime() ?? DateTime.UtcNow,
                    IntervalMinutes = schedule?.Value<int?>("intervalMinutes") ?? 0
                };
                if (string.IsNullOrWhiteSpace(job.JobId) || string.IsNullOrWhiteSpace(job.JobType))
                {
                    LOG.Warn("A scheduled job needs an id and a job type");
                    return false;
                }
                lock (_lock)
                {
                    Jobs().RemoveAll(j => string.Equals(j.JobId, job.JobId, StringComparison.OrdinalIgnoreCase));
                    Jobs().Add(job);
                    Save();
                    LOG.Info($"Scheduled job {job.JobId} ({job.JobType}) first due at {job.NextRunUtc:o}, every {job.IntervalMinutes} minute(s)");
                }
                Start();
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to schedule the job :: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends the cloud the response of a run of the job: <c>{"Payload": {"name": the plug-in}, "ServiceKey": the job's,
        /// "JobId", "JobType", "Result", "State"}</c>. False when no send action is attached.
        /// </summary>
        public bool GenerateJobResponse(string name, string id, string state, string result, string jobType)
        {
            ScheduledJob job;
            lock (_lock) job = Find(id);
            var response = new JObject
            {
                ["Payload"] = new JObject { ["name"] = name }.ToString(Formatting.None),
                ["ServiceKey"] = job?.ServiceKey ?? string.Empty,
                ["JobId"] = id,
                ["JobType"] = string.IsNullOrWhiteSpace(jobType) ? job?.JobType : jobType,
                ["Result"] = result,
                ["State"] = state
            };
            return CloudOperationsOrchestrator.Instance.CloudOperationsActions.SendResponse(response.ToString(Formatting.None));
        }

        /// <summary>Schedules the job no more and deletes its shadow; false when there is no such job.</summary>
        public bool DeleteScheduledJob(string jobId, string jobType)
        {
            ScheduledJob job;
            lock (_lock)
            {
                job = Find(jobId);
                if (job == null || (!string.IsNullOrWhiteSpace(jobType) && !string.Equals(job.JobType, jobType, StringComparison.OrdinalIgnoreCase)))
                {
                    LOG.Warn($"No scheduled job {jobId} ({jobType})");
                    return false;
                }
                Jobs().Remove(job);
                Save();
            }
            LOG.Info($"Scheduled job {jobId} ({job.JobType}) deleted");
            if (!string.IsNullOrWhiteSpace(job.ShadowName))
            {
                IoTDeleteShadowManager.Instance.DeleteShadow(job.ShadowName);
            }
            return true;
        }

        private ScheduledJob Find(string jobId) =>
            Jobs().FirstOrDefault(j => string.Equals(j.JobId, jobId, StringComparison.OrdinalIgnoreCase));

        private List<ScheduledJob> Jobs()
        {
            if (_jobs == null)
            {
                string content = FileSystemUtils.ReadLineWithPermission(JobsFile, true, true);
                try
                {
                    _jobs = string.IsNullOrWhiteSpace(content) ? new List<ScheduledJob>() : JsonConvert.DeserializeObject<List<ScheduledJob>>(content) ?? new List<ScheduledJob>();
                }
                catch (JsonException ex)
                {
                    // An unreadable file (written with another key, or damaged) would otherwise stop all scheduling.
                    LOG.Warn($"Unreadable {JobsFile.FullName}, starting with no scheduled job :: {ex.Message}");
                    _jobs = new List<ScheduledJob>();
                }
            }
            return _jobs;
        }

        private void Save()
        {
            FileSystemUtils.WriteLine(JobsFile, JsonConvert.SerializeObject(Jobs()), false, true, true);
        }

        private class ScheduledJob
        {
            public string JobId { get; set; }
            public string JobType { get; set; }
            public string ServiceKey { get; set; }
            public string ShadowName { get; set; }
            public string Payload { get; set; }
            public DateTime? NextRunUtc { get; set; }
            public int IntervalMinutes { get; set; }
        }
    }
}
