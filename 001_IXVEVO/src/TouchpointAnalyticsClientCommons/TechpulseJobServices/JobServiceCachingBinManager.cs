/*
 * Gives read access to the cloud job rows stored in the table described on IoTJobResponseTable.
 * Both public queries go through Jobs, which rereads and converts every row on each call. Nothing
 * is cached between calls. Rows without a job id are dropped, and rows that fail to convert are
 * logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices
{
    /// <summary>
    /// Reads the one-time cloud jobs kept in the local database (<see cref="IoTJobResponseTable"/>), by job id
    /// (compared ignoring case).
    /// </summary>
    public sealed class JobServiceCachingBinManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JobServiceCachingBinManager));
        /// <summary>
        /// Lazy in its default thread-safe mode creates exactly one instance, even when threads
        /// race on first access.
        /// </summary>
        private static readonly Lazy<JobServiceCachingBinManager> _instance = new Lazy<JobServiceCachingBinManager>(() => new JobServiceCachingBinManager());

        private JobServiceCachingBinManager()
        {
        }

        public static JobServiceCachingBinManager Instance => _instance.Value;

        /// <summary>The jobs in one of the states, by job id.</summary>
        public IDictionary<string, IoTJobResponseTable> GetIoTJobResponseDataBasedOnStatus(params IoTJobResponseStatus[] statuses)
        {
            // Because keys ignore case, ids that differ only in case collapse into one entry.
            var jobs = new Dictionary<string, IoTJobResponseTable>(StringComparer.OrdinalIgnoreCase);
            // A null statuses array is treated as empty, so it matches no job.
            foreach (IoTJobResponseTable job in Jobs().Where(j => (statuses ?? new IoTJobResponseStatus[0]).Contains(j.JobStatus)))
            {
                // Indexer assignment replaces an earlier row with the same id instead of throwing,
                // so the row read last wins.
                jobs[job.JobId] = job;
            }
            return jobs;
        }

        /// <summary>The job of that id; null when there is none.</summary>
        public IoTJobResponseTable GetIoTJobDesiredPayload(string jobId)
        {
            // A blank id returns null without touching the table. LastOrDefault picks the row read
            // last, which agrees with the dictionary above.
            return string.IsNullOrWhiteSpace(jobId) ? null
                : Jobs().LastOrDefault(j => string.Equals(j.JobId, jobId, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<IoTJobResponseTable> Jobs()
        {
            var jobs = new List<IoTJobResponseTable>();
            foreach (JObject row in typeof(IoTJobResponseTable).GetSqliteDataTableAttribute().GetEvents())
            {
                try
                {
                    var job = row.ToObject<IoTJobResponseTable>();
                    // Rows with a missing or blank id are dropped because both lookups key on the
                    // id.
                    if (!string.IsNullOrWhiteSpace(job?.JobId)) jobs.Add(job);
                }
                catch (Exception ex)
                {
                    // A row that cannot convert is logged by its event id and skipped, so the
                    // remaining rows still load.
                    LOG.Warn($"Unreadable job row {row[SQLiteDataTable.EventIdColumn]} :: {ex.Message}");
                }
            }
            return jobs;
        }
    }
}
