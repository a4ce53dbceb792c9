// Plug-ins the monitor tests drop into the service's Providers folder (and the ExternalApps folder):
// a V1 monitor, a service provider, a V2 monitor, an event monitor subscriber and an external app.
// Each counts the calls the service makes, so the tests can see what ran.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HPExtAppFrameworkLibrary.Code.Interfaces;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;

namespace TestPlugins
{
    /// <summary>
    /// One sample of <see cref="TestLoadMonitor"/>: the key "2", the load "3" (aggregated as its average "4" and
    /// maximum "5") and the sample count "6" ("1" is the monitor group's name in the aggregates).
    /// </summary>
    public class LoadSample
    {
        [JsonProperty("2")]
        public string Core { get; set; }

        [JsonProperty("3")]
        [Statistics(StatisticOperation.Average, "4")]
        [Statistics(StatisticOperation.Maximum, "5")]
        public double Load { get; set; }

        [JsonProperty("6")]
        [SampleCount]
        public int Samples { get; set; }
    }

    /// <summary>A V1 monitor: its n-th sample has the load n * 10; the times of its samples are kept.</summary>
    [DataClassKey("9.01")]
    public class TestLoadMonitor : Provider, IMonitorGpType
    {
        public static int SetupCalls, CloseCalls;
        public static readonly List<DateTime> RunTimes = new List<DateTime>();

        public override string Name => "TestLoadMonitor";

        public Type DataClassType => typeof(LoadSample);

        public void Setup() => Interlocked.Increment(ref SetupCalls);

        public IEnumerable<object> Run()
        {
            lock (RunTimes)
            {
                RunTimes.Add(DateTime.Now);
                return new object[] { new LoadSample { Core = "cpu0", Load = RunTimes.Count * 10 } };
            }
        }

        public void Close() => Interlocked.Increment(ref CloseCalls);

        protected override IEnumerable<DataClass> CollectDataClasses() => Enumerable.Empty<DataClass>();
    }

    /// <summary>A provider with a service module.</summary>
    [DataClassKey("9.02")]
    public class TestServiceProvider : Provider
    {
        public static readonly TestServiceModule Module = new TestServiceModule();

        public override string Name => "TestServiceProvider";

        public override IServiceModule ServiceModule => Module;

        protected override IEnumerable<DataClass> CollectDataClasses() => Enumerable.Empty<DataClass>();
    }

    public class TestServiceModule : IServiceModule
    {
        public int SetupCalls, RunCalls, CloseCalls;
        public Provider SetUpFor;

        public void Setup(Provider provider)
        {
            SetUpFor = provider;
            Interlocked.Increment(ref SetupCalls);
        }

        public void Run() => Interlocked.Increment(ref RunCalls);

        public void Close() => Interlocked.Increment(ref CloseCalls);
    }

    [DataClassKey("9.03")]
    public class TemperatureSample
    {
        public int Celsius { get; set; }
    }

    /// <summary>A V2 monitor: its n-th sample is n degrees.</summary>
    public class TestTemperatureMonitor : IMonitor
    {
        public static int SampleCalls;

        public string Name => "TestTemperatureMonitor";

        public string DataClassKey => null;

        public Type DataClassType => typeof(TemperatureSample);

        public object Sample() => new TemperatureSample { Celsius = Interlocked.Increment(ref SampleCalls) };
    }

    /// <summary>An event monitor subscriber of the "TestNetworkModel"; its data is <see cref="Data"/>.</summary>
    public class TestNetworkSubscriber : Subscriber, IEventMonitorGroup, IHasDataclass
    {
        public static object Data;

        public MonitorModel MonitorModel => new MonitorModel("TestNetworkModel");

        public string DataClassKey => "9.04";

        public object CollectData() => Data;
    }

    public class TestExternalApp : IExternalApp
    {
        public static int StartCalls, StopCalls;

        public string Name => "TestExternalApp";

        public bool Start() => Interlocked.Increment(ref StartCalls) > 0;

        public bool Stop() => Interlocked.Increment(ref StopCalls) > 0;
    }
}
