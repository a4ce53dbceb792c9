/*
 * Runs the service's EventMonitorGroupOrchestrator, loaded by name, against a Network publisher
 * setting for TestNetworkModel and TestNetworkSubscriber, and checks what reaches the subscriber's
 * history and snapshot files. The constructor installs the plugins, writes a configuration with
 * the setting available, grants consent, deletes both files and sets the subscriber's data;
 * Dispose restores the service setup. History rereads the history file on each call, so counts
 * reflect what has been written so far. A result is recorded only when the subscriber's data
 * differs from the snapshot, and making the setting unavailable removes the snapshot.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using Newtonsoft.Json.Linq;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class EventMonitorGroupTests : IDisposable
    {
        /// <summary>
        /// Passed to ServiceSetup.Orchestrator as a type name, so the orchestrator is found at run
        /// time.
        /// </summary>
        private const string Orchestrator = "IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.EventMonitorGroupOrchestrator";
        private readonly TestNetworkSubscriber _subscriber = new TestNetworkSubscriber();

        public EventMonitorGroupTests()
        {
            ServiceSetup.InstallPlugins();
            Configure(true);
            ServiceSetup.Consent(true);
            File.Delete(EventMonitorPublisher.HistoryPath(_subscriber));
            File.Delete(EventMonitorPublisher.SnapshotPath(_subscriber));
            // The data the subscriber returns when asked; tests replace it to make the next
            // publication differ.
            TestNetworkSubscriber.Data = new JObject { ["adapter"] = "eth0", ["connected"] = true };
        }

        public void Dispose() => ServiceSetup.Restore();

        /// <summary>
        /// available is written as lower-case true or false to suit the JSON text, and the setting
        /// allows only TestNetworkSubscriber.
        /// </summary>
        private static void Configure(bool available) => ServiceSetup.Configure(@"{ 'eventMonitorGroup-v3': [ {
            monitorGroupName: 'TestEvents', publishers: [ { type: 'Network', setting: [
                { monitorModel: 'TestNetworkModel', available: " + available.ToString().ToLower() + ", allowedSubscribers: [ 'TestNetworkSubscriber' ] } ] } ] } ] }");

        private JArray History() => new HistoryFile(EventMonitorPublisher.HistoryPath(_subscriber), null, "test", 0).Read();

        [Fact]
        public void SubscriberIsAskedForItsDataWhenSubscribedAndTheResultIsRecorded()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                Assert.True(ServiceSetup.WaitFor(() => History().Count > 0, 10));
                JObject record = (JObject)History()[0];
                Assert.Equal("Network", (string)record["publisher"]);
                Assert.Equal("9.04", (string)record["dataClass"]);
                Assert.Equal("eth0", (string)record["data"]["adapter"]);
                Assert.True(File.Exists(EventMonitorPublisher.SnapshotPath(_subscriber)));

                Configure(false);
                // Notifying the resolver publisher makes the orchestrator read the configuration
                // again; with the setting now unavailable, the snapshot is already gone when
                // Notify returns.
                ProviderConfigResolverPublisher.Instance.Notify();
                Assert.False(File.Exists(EventMonitorPublisher.SnapshotPath(_subscriber)));
            }
            finally
            {
                host.StopOrchestrator();
            }
        }

        [Fact]
        public void AfterAStopTheNextNotificationSubscribesTheSubscriberAgain()
        {
            var orchestrator = ServiceSetup.Orchestrator(Orchestrator);
            var host = ServiceSetup.Start(orchestrator);
            try
            {
                Assert.True(ServiceSetup.WaitFor(() => History().Count > 0, 10));
                orchestrator.Stop();

                // The changed connected flag makes the next result differ from the snapshot; the
                // orchestrator is then notified directly, as the resolver publisher would, to show
                // that a stopped orchestrator subscribes again and a second record appears.
                TestNetworkSubscriber.Data = new JObject { ["adapter"] = "eth0", ["connected"] = false };
                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);
                Assert.True(ServiceSetup.WaitFor(() => History().Count == 2, 10));
            }
            finally
            {
                host.StopOrchestrator();
            }
        }

        [Fact]
        public void AChangeIsRecordedOnlyWhenTheDataDiffersFromTheSnapshot()
        {
            var setting = new PublisherSetting { MonitorModel = "TestNetworkModel", Available = true };
            var publisher = new NetworkChangedPublisher(setting, MonitorType.Network);
            publisher.AddSubscription(_subscriber);

            // Two publications with equal data give one record, because the second matches the
            // snapshot.
            publisher.Publish();
            publisher.Publish();
            Assert.Single(History());

            TestNetworkSubscriber.Data = new JObject { ["adapter"] = "eth0", ["connected"] = false };
            publisher.Publish();
            Assert.Equal(2, History().Count);
            Assert.False((bool)History()[1]["data"]["connected"]);

            // After cancelling, a publication with changed data records nothing for this
            // subscriber.
            publisher.CancelSubscription(_subscriber);
            TestNetworkSubscriber.Data = new JObject { ["adapter"] = "wlan0" };
            publisher.Publish();
            Assert.Equal(2, History().Count);
        }
    }
}
