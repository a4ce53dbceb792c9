using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class MonitorsV1Tests : IDisposable
    {
        public MonitorsV1Tests()
        {
            ServiceSetup.InstallPlugins();
            Configure(true);
            ServiceSetup.Consent(true);
            TestLoadMonitor.SetupCalls = TestLoadMonitor.CloseCalls = 0;
        }

        public void Dispose() => ServiceSetup.Restore();

        // Hourly windows: the monitor is set up, then waits for the next hour before its first sample.
        private static void Configure(bool available) => ServiceSetup.Configure(@"{ monitorGroups: [
            { Description: 'TestGroup', GroupVersion: '1.0', SamplePeriod: 1, AggregationPeriod: 1, SamplePointsMin: 1, TransferData: 1,
              TransferType: 'Synched', AggregationType: 'Hour', Monitors: [ 'TestLoadMonitor' ], available: " + available.ToString().ToLower() + " } ] }");

        [Fact]
        public void DisablingTheGroupClosesItsMonitorOnTheNextNotificationAndEnablingStartsItAgain()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator("IXVEVO.TouchpointAnalyticsClient.Service.Monitors.MonitorsOrchestrator"));
            try
            {
                Assert.True(ServiceSetup.WaitFor(() => TestLoadMonitor.SetupCalls == 1, 20));

                Configure(false);
                ProviderConfigResolverPublisher.Instance.Notify();
                Assert.True(ServiceSetup.WaitFor(() => TestLoadMonitor.CloseCalls == 1, 20));

                // Once its task has ended, the monitor starts anew on a notification that allows it.
                Configure(true);
                Assert.True(ServiceSetup.WaitFor(() =>
                {
                    ProviderConfigResolverPublisher.Instance.Notify();
                    return TestLoadMonitor.SetupCalls == 2;
                }, 20));
            }
            finally
            {
                host.StopOrchestrator();
            }
            Assert.Equal(2, TestLoadMonitor.CloseCalls);
        }

        [Fact]
        public void AFailedUploadKeepsTheMonitorDataForTheNextTransfer()
        {
            FileSystemUtils.DirectoryDelete(CloudUploaderHandler.RetryMonitorFolder, true, true);
            string marker = Guid.NewGuid().ToString("N");
            // The aggregates of a monitor as its transfer keeps them for the hourly upload.
            Assert.True(new CloudUploaderHandler().SaveToDisk("[ { \"9.01\": { \"2\": \"" + marker + "\", \"I\": 1 } } ]", "TestLoadMonitor", false));

            ServiceSetup.Configure("{ cloud: { kinesis: { activehealth: { serviceUrl: 'http://127.0.0.1:9' } } } }");
            PersistorFactory.TransferRetryMonitorFolderFile();
            FileInfo kept = Assert.Single(CloudUploaderHandler.RetryMonitorFolder.GetFiles("*.json"));
            Assert.StartsWith("MonitorData_", kept.Name);

            ServiceSetup.Configure("{}");
            PersistorFactory.TransferRetryMonitorFolderFile();
            Assert.Empty(CloudUploaderHandler.RetryMonitorFolder.GetFiles("*.json"));
            Assert.Single(KinesisStream.Records(), record => record.Contains(marker));
        }
    }
}
