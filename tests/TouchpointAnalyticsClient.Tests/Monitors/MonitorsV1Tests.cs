/*
 * Tests the version-1 monitor groups and their transfer of data. One test runs the monitors
 * orchestrator over the test load monitor and counts its setup and close calls as the group is
 * disabled and enabled again. Another saves monitor data for upload and checks that it stays in
 * the retry folder while the upload fails and leaves once the upload succeeds. The rest write
 * encrypted aggregate files and a history file by hand, then read the instance numbers that
 * DynamicAggregateCreator gives the events it builds. Dispose removes the aggregates folder's
 * parent, together with any history files the test added.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using Newtonsoft.Json.Linq;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class MonitorsV1Tests : IDisposable
    {
        /// <summary>
        /// Folder for hand-written aggregate files; Dispose deletes its parent, the MonitorsV1Tests
        /// folder.
        /// </summary>
        private readonly string aggregatesFolder = Path.Combine(Path.GetTempPath(), "MonitorsV1Tests", "WindowsProcessMonitor");
        /// <summary>
        /// History files present at construction, so Dispose deletes only the files this test
        /// added.
        /// </summary>
        private readonly string[] historyFiles = HistoryFiles();

        public MonitorsV1Tests()
        {
            ServiceSetup.InstallPlugins();
            Configure(true);
            ServiceSetup.Consent(true);
            // The counters are static, so they are reset for every test.
            TestLoadMonitor.SetupCalls = TestLoadMonitor.CloseCalls = 0;
        }

        public void Dispose()
        {
            ServiceSetup.Restore();
            FileSystemUtils.DirectoryDelete(new DirectoryInfo(aggregatesFolder).Parent, true, true);
            // Except leaves out files that existed before the test, so earlier history survives.
            foreach (string file in HistoryFiles().Except(historyFiles)) File.Delete(file);
        }

        /// <summary>
        /// An empty array when the folder is missing, because Directory.GetFiles throws on a
        /// missing folder.
        /// </summary>
        private static string[] HistoryFiles() => Directory.Exists(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER)
            ? Directory.GetFiles(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER) : new string[0];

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
                // Only the setup is awaited: by the Configure comment, the first sample waits for
                // the next hour, so the test does not depend on sampling.
                Assert.True(ServiceSetup.WaitFor(() => TestLoadMonitor.SetupCalls == 1, 20));

                Configure(false);
                ProviderConfigResolverPublisher.Instance.Notify();
                // Disabling closes the monitor exactly once on this notification.
                Assert.True(ServiceSetup.WaitFor(() => TestLoadMonitor.CloseCalls == 1, 20));

                // Once its task has ended, the monitor starts anew on a notification that allows it.
                Configure(true);
                Assert.True(ServiceSetup.WaitFor(() =>
                {
                    // Notify runs inside the condition, so it repeats every 100 ms until a
                    // notification arrives after the monitor's task has ended and sets it up
                    // again.
                    ProviderConfigResolverPublisher.Instance.Notify();
                    return TestLoadMonitor.SetupCalls == 2;
                }, 20));
            }
            finally
            {
                host.StopOrchestrator();
            }
            // Stopping the host closes the restarted monitor, which gives the second close.
            Assert.Equal(2, TestLoadMonitor.CloseCalls);
        }

        [Fact]
        public void AFailedUploadKeepsTheMonitorDataForTheNextTransfer()
        {
            // Clears the retry folder, so the single file found later is the one saved here.
            FileSystemUtils.DirectoryDelete(CloudUploaderHandler.RetryMonitorFolder, true, true);
            // A unique marker lets the test find its own record among any records already in the
            // stream.
            string marker = Guid.NewGuid().ToString("N");
            // The aggregates of a monitor as its transfer keeps them for the hourly upload.
            Assert.True(new CloudUploaderHandler().SaveToDisk("[ { \"9.01\": { \"2\": \"" + marker + "\", \"I\": 1 } } ]", "TestLoadMonitor", false));

            // Points the upload at an endpoint that does not take it, so this transfer fails.
            ServiceSetup.Configure("{ cloud: { kinesis: { activehealth: { serviceUrl: 'http://127.0.0.1:9' } } } }");
            PersistorFactory.TransferRetryMonitorFolderFile();
            FileInfo kept = Assert.Single(CloudUploaderHandler.RetryMonitorFolder.GetFiles("*.json"));
            // The failed transfer keeps the data as one MonitorData_ JSON file.
            Assert.StartsWith("MonitorData_", kept.Name);

            // Back to the bundled cloud settings, so the same call now uploads and the retry
            // folder empties.
            ServiceSetup.Configure("{}");
            PersistorFactory.TransferRetryMonitorFolderFile();
            Assert.Empty(CloudUploaderHandler.RetryMonitorFolder.GetFiles("*.json"));
            // Exactly one record in the stream carries the marker, so the kept data was sent once.
            Assert.Single(KinesisStream.Records(), record => record.Contains(marker));
        }

        /// <summary>An aggregate file of the monitor as MonitorKeeper.Save writes it: one evaluation of the class.</summary>
        private string AggregateFile(string classId, params string[] attributeIds)
        {
            Directory.CreateDirectory(aggregatesFolder);
            // A new GUID name on every call keeps files from overwriting one another.
            string path = Path.Combine(aggregatesFolder, Guid.NewGuid() + TouchpointAnalyticsClientConstants.AGGREGATIONS_EXTENSION);
            // Values run 100, 99, ... in attribute order; passing the same id twice builds the
            // faulty evaluation used below.
            var operations = new JArray(attributeIds.Select((id, i) => new JObject { ["AttributeId"] = id, ["Value"] = 100 - i }));
            var evaluation = new JObject { ["ClassId"] = classId, ["GroupKeys"] = new JObject { ["4"] = "process.exe" },
                ["Statistics"] = new JArray(new JObject { ["Property"] = "3", ["Operations"] = operations }) };
            var monitor = new JObject { ["MonitorGroup"] = "TestGroup", ["Timestamp"] = "20240101T100000", ["Evaluations"] = new JArray(evaluation) };
            // Encrypted, as the service stores aggregate files.
            File.WriteAllText(path, CryptoUtils.EncryptString(monitor.ToString()));
            return path;
        }

        /// <summary>The instance numbers of the events a transfer of <paramref name="files"/> builds after a history file with the instance <paramref name="lastInstance"/>.</summary>
        private static int[] TransferredInstances(string classId, int lastInstance, params string[] files)
        {
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
            // Seeds a history file whose last instance for the class is lastInstance, so the
            // creator continues from that number.
            File.WriteAllText(Path.Combine(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, "WindowsProcessMonitor_1.json"),
                CryptoUtils.EncryptString(new JArray(new JObject { [classId] = new JObject { ["I"] = lastInstance } }).ToString()));
            var group = new MonitorGroup { Description = "TestGroup", GroupVersion = "1.0", SamplePeriod = 1, AggregationPeriod = 1 };
            // Item2 of the returned tuple is the serialized JSON array of events.
            string payload = new DynamicAggregateCreator(files, group).GetSerializedObjects(0).Item2;
            // Each event is an object whose first property, keyed by class id, holds the instance
            // number I.
            return JArray.Parse(payload).Select(e => (int)((JProperty)e.First).Value["I"]).ToArray();
        }

        [Fact]
        public void InstanceNumbersContinueAboveTheShortRange()
        {
            // The instance after 40000 is 40001: a large stored number is continued, not cut or
            // restarted.
            Assert.Equal(new[] { 40001 }, TransferredInstances("9.01", 40000, AggregateFile("9.01", "5")));
        }

        [Fact]
        public void ProcessEventsContinueTheStoredInstanceNumber()
        {
            // Two attributes in one evaluation still make a single event, numbered 5 + 1 = 6.
            Assert.Equal(new[] { 6 }, TransferredInstances("7.43", 5, AggregateFile("7.43", "8", "13")));
        }

        [Fact]
        public void AnAggregateFileThatFailsKeepsTheFilesBeforeItForTheNextTransfer()
        {
            string first = AggregateFile("9.01", "5");
            // The same attribute twice in one evaluation cannot be built into an event.
            string second = AggregateFile("9.01", "5", "5");
            var group = new MonitorGroup { Description = "TestGroup", GroupVersion = "1.0", SamplePeriod = 1, AggregationPeriod = 1 };

            // The duplicate attribute in the second file makes the whole call throw.
            Assert.ThrowsAny<Exception>(() => new DynamicAggregateCreator(new[] { first, second }, group).GetSerializedObjects(0));
            // The first file, handled before the failure, is not deleted, so a later transfer can
            // send it.
            Assert.True(File.Exists(first));
        }
    }
}
