/*
 * Tests on-job handling through files. DropJob writes a job document into the broker's jobs
 * folder, a one-time or scheduled coordinate executer runs it on the test plug-in's
 * OnRequestTestJobExecuter, and the tests read the reported states and data back from IoT topic
 * folders and the Kinesis stream. The constructor installs the plug-ins and applies
 * JobConfiguration before each test. Before RegisterEvents, an executer has to be notified with
 * the resolver's configuration, as RegisterOneTimeJobs does. The tests cover the state sequence,
 * timeouts, withdrawal, schedules, disabled configuration, the archive retry pass, jobs of one
 * type running one after another, and the channel used for data sent outside a job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.CloudOperations;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseJobServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Service.OnJobService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static TouchpointAnalyticsClient.Tests.OnRequest.OnRequestEnvironment;

namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    public class OnJobTests
    {
        // Jobs of type "onRequestTestJob" run on the test plug-in's executer for at most 5 seconds, their data goes over
        // IoT; those of type "missingExecuterJob" name an executer that is not installed.
        private const string JobConfiguration = @"{'onJobService': {'enable': true, 'whitelistedTenantId': ['*'], 'channelType': 'IoT',
            'jobServiceType': {'onRequestTestJob': {'executerName': 'OnRequestTestJobExecuter', 'timeout': '00:00:05', 'channelType': 'IoT'},
                               'missingExecuterJob': {'executerName': 'NoSuchExecuter'}}}}";

        /// <summary>
        /// xUnit runs this before each test, so every test starts from JobConfiguration even when
        /// an earlier test called Configure with something else.
        /// </summary>
        public OnJobTests()
        {
            InstallPlugins(Path.Combine(TouchpointAnalyticsClientConstants.ExternalAppData, "OnRequestTests"));
            Configure(JobConfiguration);
        }

        // A job document as the cloud sends it: its desired state, on the shadow "shadow-<id>".
        private static JObject Job(string id, JObject desired, string jobType = "onRequestTestJob")
        {
            // This writes into the caller's desired object itself. The id also names the shadow,
            // e.g. id "abc" gives shadowName "shadow-abc".
            desired["id"] = id;
            desired["jobType"] = jobType;
            desired["serviceKey"] = "onRequestTest_1.0";
            return new JObject { ["shadowName"] = "shadow-" + id, ["state"] = new JObject { ["desired"] = desired } };
        }

        // The states of the one-time job published back, in order.
        private static string[] States(string jobId) =>
            IoTMessages("onjobservice").Select(m => m["data"]).Where(d => (string)d["jobId"] == jobId).Select(d => (string)d["state"]).ToArray();

        // Data an app uploads: one record of the data class 98.4 holding the marker.
        private static Dictionary<string, IEnumerable<JObject>> Data(string marker) =>
            new Dictionary<string, IEnumerable<JObject>> { ["98.4"] = new[] { new JObject { ["value"] = marker } } };

        /// <summary>
        /// Searches the whole text of every message on the "onjobservice" topic, not only its data
        /// field.
        /// </summary>
        private static bool SentOverIoT(string marker) => IoTMessages("onjobservice").Any(m => m.ToString().Contains(marker));

        // Records when each job reported its first state: the test executer reports INPROCESS as it starts a job.
        private class JobStarts : IProcessJobResponseAction
        {
            /// <summary>
            /// Keyed by job id. TryAdd keeps only the first time seen for each id, which is the
            /// INPROCESS report.
            /// </summary>
            public readonly ConcurrentDictionary<string, DateTime> Times = new ConcurrentDictionary<string, DateTime>();

            /// <summary>
            /// Later states for the same id make TryAdd return false and leave the time unchanged;
            /// "|| true" makes the action return true for every response.
            /// </summary>
            public Delegate Action => new Func<string, string, string, string, bool>((name, id, state, result) => Times.TryAdd(id, DateTime.UtcNow) || true);
        }

        private static void RegisterOneTimeJobs()
        {
            // RegisterEvents is expected to succeed only after this, because JobConfiguration's
            // enable and whitelistedTenantId '*' reach the executer through Notified.
            OnJobCoordinateExecuter.Instance.Notified(ProviderConfigResolverPublisher.Instance); // the configuration as the resolver hands it on
            Assert.True(OnJobCoordinateExecuter.Instance.RegisterEvents());
        }

        [Fact]
        public void OneTimeJobRunsOnThePluginReportsItsStatesAndUploadsItsData()
        {
            RegisterOneTimeJobs();
            string id = Guid.NewGuid().ToString(), marker = Guid.NewGuid().ToString();

            DropJob(id, Job(id, new JObject { ["data"] = marker }));

            // Waits for exactly two published states; the next line then checks their order.
            Assert.True(WaitFor(() => States(id).Length == 2));
            Assert.Equal(new[] { "INPROCESS", "FINISHED" }, States(id));
            // The last message for this job has to carry the marker the job was given as its data.
            Assert.Contains(marker, IoTMessages("onjobservice").Last(m => (string)m["data"]["jobId"] == id).ToString());
            // The cached desired payload must also show FINISHED, not just the published messages.
            Assert.Equal(IoTJobResponseStatus.FINISHED, JobServiceCachingBinManager.Instance.GetIoTJobDesiredPayload(id).JobStatus);
        }

        [Fact]
        public void JobThatOverrunsItsTimeoutIsReportedAsAnError()
        {
            RegisterOneTimeJobs();
            string id = Guid.NewGuid().ToString();

            // The "hang" job runs past its '00:00:05' timeout, so the executer reports ERROR
            // instead of FINISHED; the 60 s WaitFor covers that timeout.
            DropJob(id, Job(id, new JObject { ["hang"] = true }));

            Assert.True(WaitFor(() => States(id).Length == 2));
            Assert.Equal(new[] { "INPROCESS", "ERROR" }, States(id));
            Assert.Equal(IoTJobResponseStatus.ERROR, JobServiceCachingBinManager.Instance.GetIoTJobDesiredPayload(id).JobStatus);
        }

        [Fact]
        public void WithdrawnJobIsReportedCanceledAndItsShadowDeleted()
        {
            RegisterOneTimeJobs();
            string id = Guid.NewGuid().ToString();
            // This job type names an executer that is not installed, so the job stays NEW. That
            // leaves a job that can be withdrawn before it ever runs.
            DropJob(id, Job(id, new JObject(), "missingExecuterJob"));
            Assert.True(WaitFor(() => JobServiceCachingBinManager.Instance.GetIoTJobDesiredPayload(id) != null));
            Assert.Equal(IoTJobResponseStatus.NEW, JobServiceCachingBinManager.Instance.GetIoTJobDesiredPayload(id).JobStatus);

            // A separate file name, because File.Move throws if the target file already exists.
            // The document holds only jobId and shadowName.
            DropJob(id + "-withdrawn", new JObject { ["jobId"] = id, ["shadowName"] = "shadow-" + id });

            Assert.True(WaitFor(() => States(id).Contains("CANCELED")));
            // Withdrawal also has to publish a delete for the job's shadow on the "shadow_delete"
            // topic.
            Assert.Contains(IoTMessages("shadow_delete"), m => (string)m["shadowName"] == "shadow-" + id);
        }

        [Fact]
        public void ScheduledJobRunsOnThePluginAtItsTimeAndItsResponseIsUploaded()
        {
            var executer = ScheduledJobCoordinateExecuter.Instance;
            executer.Notified(ProviderConfigResolverPublisher.Instance);
            Assert.True(executer.RegisterEvents());
            string id = Guid.NewGuid().ToString(), marker = Guid.NewGuid().ToString();
            // 3 s ahead, so the first Execute below comes before the job is due and the second
            // comes after.
            DateTime due = DateTime.UtcNow.AddSeconds(3);
            var scheduler = CloudOperationsJobSchedulerManager.Instance;
            Func<JToken> scheduled = () => // the job as the scheduler keeps it
            {
                string jobs = FileSystemUtils.ReadLineWithPermission(Path.Combine(TouchpointAnalyticsClientConstants.OnJobServiceDirInfo.FullName, "ScheduledJobs.dat"), true, true);
                // The file may not exist yet, or may not hold a JSON array yet; either case
                // returns null, so WaitFor keeps polling.
                return jobs != null && jobs.TrimStart().StartsWith("[") ? JArray.Parse(jobs).FirstOrDefault(j => (string)j["JobId"] == id) : null;
            };

            DropJob(id, Job(id, new JObject { ["data"] = marker, ["schedule"] = new JObject { ["startTime"] = due.ToString("o") } }));

            Assert.True(WaitFor(() => scheduled() != null));
            scheduler.Execute(); // the scheduler's look before the job's time
            // Before the due time, the job stays scheduled with a date in NextRunUtc.
            Assert.Equal(JTokenType.Date, scheduled()["NextRunUtc"].Type);
            // Sleeps until 100 ms past the due time so that the next Execute finds the job due.
            Thread.Sleep(due - DateTime.UtcNow + TimeSpan.FromMilliseconds(100));
            scheduler.Execute();
            // After that pass runs the job, NextRunUtc becomes null: this start time is used once
            // only.
            Assert.Equal(JTokenType.Null, scheduled()["NextRunUtc"].Type);
            // The scheduled response goes to the "scheduled_jobs" topic, and its result must equal
            // the marker sent as the job's data.
            Assert.True(WaitFor(() => IoTMessages("scheduled_jobs").Select(m => m["data"])
                .Any(d => (string)d["jobId"] == id && (string)d["state"] == "FINISHED" && (string)d["result"] == marker)));
        }

        [Fact]
        public void JobsAreNotRunWhenTheConfigurationDisablesThem()
        {
            // With enable false, both the one-time and the scheduled executer must refuse to
            // register once notified.
            Configure("{'onJobService': {'enable': false}}");
            OnJobCoordinateExecuter.Instance.Notified(ProviderConfigResolverPublisher.Instance);
            ScheduledJobCoordinateExecuter.Instance.Notified(ProviderConfigResolverPublisher.Instance);

            Assert.False(OnJobCoordinateExecuter.Instance.RegisterEvents());
            Assert.False(ScheduledJobCoordinateExecuter.Instance.RegisterEvents());

            // Enabled, but the tenant is not whitelisted, so CanCollect is false. Configure merges
            // into the bundled configuration, not into JobConfiguration.
            Configure("{'onJobService': {'enable': true, 'whitelistedTenantId': ['no-such-tenant']}}");
            OnJobCoordinateExecuter.Instance.Notified(ProviderConfigResolverPublisher.Instance);
            Assert.False(OnJobCoordinateExecuter.Instance.CanCollect());
        }

        [Fact]
        public void ArchivedDataIsUploadedByTheRetryPass()
        {
            RegisterOneTimeJobs();
            string marker = Guid.NewGuid().ToString();
            var executer = OnJobCoordinateExecuter.Instance;
            // Data archived as an upload notification archives it, and left there (the service stopped before it was sent).
            string archived = Path.Combine(executer.ArchiveDir.FullName, $"archive_{Guid.NewGuid()}.dat");
            // JobId is empty, so the retry pass has to send this data as data that belongs to no
            // job.
            File.WriteAllText(archived, JsonConvert.SerializeObject(new ArchiveDataModel { Sender = "OnJobTests", JobId = string.Empty, Data = Data(marker) }));

            // Calls the private timer method by reflection. If it is renamed, GetMethod returns
            // null and Invoke throws a NullReferenceException.
            typeof(OnJobCoordinateExecuter).GetMethod("InvokeTimerThread", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(executer, null); // the retry timer's pass

            Assert.True(WaitFor(() => SentOverIoT(marker)));
            // Once its data is sent, the retry pass must also delete the archive file.
            Assert.True(WaitFor(() => !File.Exists(archived)));
        }

        [Fact]
        public void ScheduledJobsOfOneTypeRunOneAfterAnother()
        {
            var executer = ScheduledJobCoordinateExecuter.Instance;
            executer.Notified(ProviderConfigResolverPublisher.Instance);
            // The action takes the job's desired state as a JSON string, the same part that Job
            // puts under state.desired.
            var forward = (Action<string>)executer.ForwardScehduleJobToPluginAction;
            var starts = new JobStarts();
            // Attached before the jobs are forwarded, so that both INPROCESS reports are recorded.
            // The finally block detaches it so later tests do not feed this dictionary.
            EventOnJobServiceJob.Instance.AttachJobResponseFunc(starts);
            try
            {
                string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();

                // Two jobs of one type that overrun their 5 seconds, handed on together.
                forward(Job(first, new JObject { ["hang"] = true })["state"]["desired"].ToString());
                forward(Job(second, new JObject { ["hang"] = true })["state"]["desired"].ToString());

                Assert.True(WaitFor(() => starts.Times.ContainsKey(first) && starts.Times.ContainsKey(second)));
                // With a 5 s timeout, the second job can start only when the first one ends. For
                // example, starts at 0 s and 5.1 s give 5.1 ≥ 4, while jobs run side by side would
                // start almost together. Duration ignores which job started first.
                Assert.True((starts.Times[second] - starts.Times[first]).Duration() >= TimeSpan.FromSeconds(4));
            }
            finally
            {
                EventOnJobServiceJob.Instance.DetachJobResponseFunc(starts);
            }
        }

        [Fact]
        public void DataWithoutAJobKeepsTheServiceChannelAfterAJobReportsItsStates()
        {
            // string.Replace changes only the service-level channelType, because the job type's
            // own 'channelType': 'IoT' is followed by '}' and not by ','.
            Configure(JobConfiguration.Replace("'channelType': 'IoT',", "'channelType': 'Kinesis',")); // jobs' data over IoT, other data over Kinesis
            RegisterOneTimeJobs();
            string id = Guid.NewGuid().ToString(), marker = Guid.NewGuid().ToString();
            // This job's data is its own id, not the marker, so only the upload below can put the
            // marker on Kinesis.
            DropJob(id, Job(id, new JObject { ["data"] = id }));
            Assert.True(WaitFor(() => States(id).Length == 2));

            // This overload takes no job id, so the data has to keep the service's Kinesis channel
            // even though a job just used IoT.
            Assert.True(EventOnJobServiceJob.Instance.Upload("OnJobTests", Data(marker)));

            Assert.True(WaitFor(() => KinesisRecords().Any(r => r.Contains(marker))));
        }

        [Fact]
        public void DataOfAJobWithoutATableRowIsStillUploaded()
        {
            RegisterOneTimeJobs();
            string marker = Guid.NewGuid().ToString();

            // A fresh GUID as the job id, for which no table row exists; the test still expects
            // the data to go over IoT.
            Assert.True(EventOnJobServiceJob.Instance.Upload("OnJobTests", Guid.NewGuid().ToString(), Data(marker)));

            Assert.True(WaitFor(() => SentOverIoT(marker)));
        }
    }
}
