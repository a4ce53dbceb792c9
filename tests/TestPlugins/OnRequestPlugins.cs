// Plug-ins the on-request tests hand to the programs: an event-monitor subscriber (on-change data), enrollment
// providers (core and service) and the executer of cloud jobs (one-time and scheduled).
using System;
using System.Collections.Generic;
using System.Threading;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using Newtonsoft.Json.Linq;

namespace TestPlugins
{
    /// <summary>Gives the data it is handed, of the data class 98.1.</summary>
    [DataClassKey("98.1")]
    public class OnChangeTestSubscriber : Subscriber, IEventMonitorGroup, IHasDataclass
    {
        public object Data { get; set; }

        public MonitorModel MonitorModel { get; } = new MonitorModel("OnChangeTestModel");

        public string DataClassKey => "98.1";

        public object CollectData() => Data;
    }

    /// <summary>A record of the enrollment test providers: the marker the test sets and a new value each run.</summary>
    public class EnrollmentTestRecord : DataClass
    {
        public const string MarkerVariable = "TA_ONREQUEST_TEST_MARKER";

        public override string ClassVersion => "1.0";

        public string Marker { get; set; } = Environment.GetEnvironmentVariable(MarkerVariable);

        public string Run { get; set; } = Guid.NewGuid().ToString();
    }

    [DataClassKey("98.2")]
    public class EnrollmentTestCoreProvider : Provider
    {
        public override string Name => nameof(EnrollmentTestCoreProvider);

        protected override IEnumerable<DataClass> CollectDataClasses() => new[] { new EnrollmentTestRecord() };
    }

    [DataClassKey("98.3")]
    public class EnrollmentTestServiceProvider : Provider
    {
        public override string Name => nameof(EnrollmentTestServiceProvider);

        public override IServiceModule ServiceModule => new IdleServiceModule();

        protected override IEnumerable<DataClass> CollectDataClasses() => new[] { new EnrollmentTestRecord() };

        private class IdleServiceModule : IServiceModule
        {
            public void Setup(Provider provider) { }

            public void Run() { }

            public void Close() { }
        }
    }

    /// <summary>
    /// Runs cloud jobs. A one-time job reports INPROCESS and hands back its document's "data" (as data class 98.4),
    /// which finishes it; with "hang" it never returns; with "fail" it reports ERROR. A scheduled job (one with a
    /// "schedule") reports its run as FINISHED with its "data" as result.
    /// </summary>
    public class OnRequestTestJobExecuter : IJobServiceExecuterAction
    {
        public string Name => "OnRequestTestJobExecuter";

        public Delegate Action => new Func<string, bool>(Run);

        private bool Run(string jobPayload)
        {
            JObject job = JObject.Parse(jobPayload);
            string id = job.Value<string>("id");
            var jobs = EventOnJobServiceJob.Instance;
            if (job["schedule"] != null)
            {
                jobs.SendScheduleJobResponse(Name, id, "FINISHED", job.Value<string>("data"), job.Value<string>("jobType"));
                return true;
            }
            jobs.SendJobResponse(Name, id, "INPROCESS", string.Empty);
            if (job.Value<bool>("hang"))
            {
                Thread.Sleep(Timeout.Infinite);
            }
            if (job.Value<bool>("fail"))
            {
                jobs.SendJobResponse(Name, id, "ERROR", "failed");
                return false;
            }
            var data = new Dictionary<string, IEnumerable<JObject>> { ["98.4"] = new[] { new JObject { ["value"] = job["data"] } } };
            return jobs.Upload(Name, id, data);
        }
    }
}
