/*
 * Tests the version-2 monitor groups with one group over the test temperature monitor of class
 * '9.03'. The constructor installs the plug-ins, writes the group as available and gives analytics
 * consent. It then deletes the history file, so History() returns only records written by the
 * current test. Most tests start the orchestrator through ServiceSetup and watch the monitor's
 * static sample counter or the group's history file. The last test builds a MonitorGroup by hand
 * and calls Sample and Aggregate itself, with no timer involved.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class MonitorGroupV2Tests : IDisposable
    {
        /// <summary>
        /// Full type name resolved by reflection in ServiceSetup.Orchestrator, which can create the
        /// type through a non-public constructor as well.
        /// </summary>
        private const string Orchestrator = "IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.MonitorGroupV2Orchestrator";
        /// <summary>
        /// The monitor's Name and MonitorGroup.HistoryFilePath locate both the sample folder and
        /// the history file. SampleCalls is static, so tests compare it with a value read just
        /// before rather than with zero.
        /// </summary>
        private readonly TestTemperatureMonitor _monitor = new TestTemperatureMonitor();

        public MonitorGroupV2Tests()
        {
            ServiceSetup.InstallPlugins();
            Configure(true);
            ServiceSetup.Consent(true);
            // File.Delete does nothing when the file is absent, so a first run needs no history
            // file.
            File.Delete(MonitorGroup.HistoryFilePath(_monitor));
            Directory.CreateDirectory(MonitorGroup.DataFolder);
        }

        public void Dispose() => ServiceSetup.Restore();

        // Samples every second, aggregates every 3 seconds, at least 2 samples.
        private static void Configure(bool available, string settings = "") => ServiceSetup.Configure(@"{ " + settings + @" monitorGroupV2: [ {
            name: 'TestV2Group', version: '1.0', type: 'Normal', aggregation: 'NotAligned', transfer: 'Synched', minSamples: 2,
            sampleTriggers: [ { type: 'time', settings: '00:00:01' } ], aggregationTriggers: [ { type: 'time', settings: '00:00:03' } ],
            monitors: [ '9.03' ], available: " + available.ToString().ToLower() + " } ] }");

        /// <summary>
        /// Opened anew on every call, so a WaitFor poll sees records as soon as the group writes
        /// them.
        /// </summary>
        private JArray History() => new HistoryFile(MonitorGroup.HistoryFilePath(_monitor), null, "test", 0).Read();

        [Fact]
        public void GroupSamplesOnItsTriggerAndWritesTheAggregateOnItsAggregationTrigger()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                // With one sample a second and an aggregate every 3 seconds, the first record
                // should appear well inside the 15 seconds that WaitFor polls every 100 ms.
                Assert.True(ServiceSetup.WaitFor(() => History().Count > 0, 15));
            }
            finally
            {
                // Stopping in finally keeps the group's timers from running into the next test
                // even when the wait fails.
                host.StopOrchestrator();
            }
            // The history is read after the stop, so the file is no longer written while it is
            // checked.
            JObject record = (JObject)History()[0];
            Assert.Equal("TestV2Group", (string)record["monitorGroup"]);
            Assert.Equal("9.03", (string)record["dataClass"]);
            var degrees = record["samples"].Select(s => (int)s["Celsius"]).ToList();
            // A 3-second window at one sample a second holds 2 or 3 samples, depending on where
            // the first sample falls; minSamples 2 rules out fewer.
            Assert.InRange(degrees.Count, 2, 3);
            Assert.Equal(degrees.Count, (int)record["samplePoints"]);
            // Comparing with the sorted list checks that the Celsius readings are stored in
            // non-decreasing order.
            Assert.Equal(degrees.OrderBy(d => d), degrees);
        }

        [Fact]
        public void DisablingStopsTheGroupAndDeletesItsSamplesOnTheNextNotification()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                int before = TestTemperatureMonitor.SampleCalls;
                // One more sample proves the group is running before it is disabled.
                Assert.True(ServiceSetup.WaitFor(() => TestTemperatureMonitor.SampleCalls > before, 5));

                Configure(false);
                // The test name ties disabling to this notification, not to the configuration
                // write before it.
                ProviderConfigResolverPublisher.Instance.Notify();
                int samples = TestTemperatureMonitor.SampleCalls;
                // 3.5 seconds span more than three 1-second sample periods, so an unchanged count
                // shows that sampling stopped rather than a late tick.
                Thread.Sleep(3500);
                Assert.Equal(samples, TestTemperatureMonitor.SampleCalls);
                // Disabling also removes the group's sample folder, which is named after the
                // monitor.
                Assert.False(Directory.Exists(Path.Combine(MonitorGroup.DataFolder, _monitor.Name)));
            }
            finally
            {
                host.StopOrchestrator();
            }
        }

        [Fact]
        public void AMonitorOfADataClassDisabledOnDevicesNotEnrolledDoesNotSample()
        {
            // The monitor's class ID comes from the attribute on its data class type.
            Configure(true, "providers: { generalConfiguration: { nonTechpulseDisabledDataClasses: [ '9.03' ] } },");
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                // The count is read right after start; 2.5 seconds cover two sample periods, so a
                // group that ran would have sampled.
                int samples = TestTemperatureMonitor.SampleCalls;
                Thread.Sleep(2500);
                Assert.Equal(samples, TestTemperatureMonitor.SampleCalls);
            }
            finally
            {
                host.StopOrchestrator();
            }
        }

        [Fact]
        public void AfterAStopTheNextNotificationBeginsTheGroupAgain()
        {
            // Kept in its own variable so the test can stop this orchestrator and notify it
            // directly.
            var orchestrator = ServiceSetup.Orchestrator(Orchestrator);
            var host = ServiceSetup.Start(orchestrator);
            try
            {
                int before = TestTemperatureMonitor.SampleCalls;
                Assert.True(ServiceSetup.WaitFor(() => TestTemperatureMonitor.SampleCalls > before, 5));
                // Stops only this orchestrator; the host still holds it for the StopOrchestrator
                // in finally.
                orchestrator.Stop();

                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);
                // Waiting for more than stopped + 1, i.e. at least two new samples, keeps a single
                // sample already under way at Stop from passing as a restart.
                int stopped = TestTemperatureMonitor.SampleCalls;
                Assert.True(ServiceSetup.WaitFor(() => TestTemperatureMonitor.SampleCalls > stopped + 1, 5));
            }
            finally
            {
                host.StopOrchestrator();
                // The group is never disabled here, so its sample folder is removed by hand.
                FileSystemUtils.DirectoryDelete(new DirectoryInfo(Path.Combine(MonitorGroup.DataFolder, _monitor.Name)), true, true);
            }
        }

        [Fact]
        public void AggregationNeedsTheMinimumSamplesAndAlignsTheWindowStart()
        {
            // Hour aggregation with a minimum of 2 samples, built without an orchestrator so
            // Sample and Aggregate run only when called.
            var group = new MonitorGroup("TestV2Group", "1.0", MonitorGroupType.Normal, AggregationType.Hour, TransferType.Synched, 2);
            group.AddMonitor(_monitor);
            // Starts from an empty sample folder, so samples left by earlier tests don't count
            // toward the minimum.
            group.CleanDataFolder(_monitor.Name);

            group.Sample();
            group.Aggregate();
            // One sample is below the minimum of 2, so the history stays empty.
            Assert.Empty(History());

            group.Sample();
            group.Sample();
            group.Aggregate();
            JObject record = (JObject)Assert.Single(History());
            // The first sample plus two more would make 3; samplePoints of 2 shows that the first
            // sample did not carry over into this aggregate.
            Assert.Equal(2, (int)record["samplePoints"]);
            DateTime start = TimeUtils.ParseDateTime((string)record["startTime"], TimeUtils.DATE_TIME_FORMAT);
            // Hour alignment: a start such as 10:47:12 must read 10:00:00, so its minutes and
            // seconds are zero.
            Assert.Equal(new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0), start);
            // The aligned start falls within the last hour, so the window is the current one and
            // not an earlier one.
            Assert.InRange(DateTime.Now - start, TimeSpan.Zero, TimeSpan.FromHours(1));
        }
    }
}
