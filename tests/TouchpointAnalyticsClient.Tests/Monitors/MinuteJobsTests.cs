/*
 * Starts the service's minute-driven jobs once in MinuteJobsFixture and lets MinuteJobsTests
 * observe their results: the V1 monitor orchestrator with TestLoadMonitor, the Windows apps
 * running time orchestrator, and a MiniDumpWatcher pointed through the registry at a temp folder
 * holding one dump. The fixture clears the retry, crash data and history outputs first, so every
 * file the tests find comes from this run, and Dispose stops the orchestrators, removes the
 * registry value and the folder and restores the setup. Each test polls with ServiceSetup.WaitFor
 * up to a time limit rather than sleeping for a fixed time.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    /// <summary>
    /// The service's jobs that run on whole minutes, started together as the service starts them: the V1
    /// monitors (a sample a minute; an aggregation period of 0 hours makes each minute of the monitor's loop a
    /// window), the Windows apps running time (1-minute timer) and the mini-dump watcher (1-minute timer).
    /// Their first results come within two minutes.
    /// </summary>
    public sealed class MinuteJobsFixture : IDisposable
    {
        /// <summary>
        /// Registry key under HKLM whose MinidumpDir value tells the watcher which folder to copy
        /// dumps from.
        /// </summary>
        private const string CrashControl = @"SYSTEM\CurrentControlSet\Control\CrashControl";
        public static readonly string WinAppsHistory = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "WindowsAppRunTime.json");
        private readonly string _dumpFolder = Path.Combine(Path.GetTempPath(), "minidumps-" + Guid.NewGuid().ToString("N"));
        private readonly ServiceMonitorOrchestratorImpl _host;

        public MinuteJobsFixture()
        {
            ServiceSetup.InstallPlugins();
            ServiceSetup.Configure(@"{ monitorGroups: [
                { Description: 'TestGroup', GroupVersion: '1.0', SamplePeriod: 1, AggregationPeriod: 0, SamplePointsMin: 1, TransferData: 1,
                  TransferType: 'Synched', AggregationType: 'NotAligned', Monitors: [ 'TestLoadMonitor' ], available: true },
                { Description: 'WindowsAppsRunningTime', GroupVersion: '1.0', SamplePeriod: 1, AggregationPeriod: 1, SamplePointsMin: 1, TransferData: 1,
                  TransferType: 'Synched', AggregationType: 'NotAligned', Monitors: [ 'WindowsAppsRunningTime' ], available: true } ],
              service: { miniDumpWatcher: { timerInterval: 1, retryCount: 1 } } }");
            ServiceSetup.Consent(true);
            // The retry folder is emptied and made again because the first test takes the first
            // TestLoadMonitor file it finds there and later expects no JSON to be left.
            FileSystemUtils.DirectoryDelete(CloudUploaderHandler.RetryMonitorFolder, true, true);
            CloudUploaderHandler.RetryMonitorFolder.Create();
            // Clearing the crash data folder ensures that crash1.dmp and the state file found
            // later were written in this run.
            FileSystemUtils.DirectoryDelete(new DirectoryInfo(TouchpointAnalyticsClientConstants.DriverCrashDataFolder), true, true);
            File.Delete(WinAppsHistory);
            // RunTimes is shared with the running monitor and is guarded by locking it; the first
            // test reads its first entry.
            lock (TestLoadMonitor.RunTimes) TestLoadMonitor.RunTimes.Clear();

            Directory.CreateDirectory(_dumpFolder);
            File.WriteAllText(Path.Combine(_dumpFolder, "crash1.dmp"), "dump");
            // The dump folder already holds a file when its path is set, so the watcher finds a
            // dump on its first tick.
            using (var key = Registry.LocalMachine.CreateSubKey(CrashControl)) key.SetValue("MinidumpDir", _dumpFolder);

            _host = ServiceSetup.Start(ServiceSetup.Orchestrator("IXVEVO.TouchpointAnalyticsClient.Service.Monitors.MonitorsOrchestrator"),
                ServiceSetup.Orchestrator("IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime.WindowsAppsRunningTimeOrchestrator"));
            new MiniDumpWatcher().Start();
        }

        public void Dispose()
        {
            _host.StopOrchestrator();
            // DeleteValue with false ignores a missing value, so disposal does not fail if set-up
            // stopped early.
            using (var key = Registry.LocalMachine.CreateSubKey(CrashControl)) key.DeleteValue("MinidumpDir", false);
            Directory.Delete(_dumpFolder, true);
            ServiceSetup.Restore();
        }
    }

    public class MinuteJobsTests : IClassFixture<MinuteJobsFixture>
    {
        [Fact]
        public void MonitorSamplesAreAggregatedPerWindowSavedForUploadAndUploadedByTheRetryTransfer()
        {
            FileInfo payload = null;
            // 150 seconds covers the up-to-two-minute wait for the first window with some margin;
            // payload is assigned inside the predicate so the found file is kept.
            Assert.True(ServiceSetup.WaitFor(() => (payload = CloudUploaderHandler.RetryMonitorFolder.GetFiles("TestLoadMonitor_*.json").FirstOrDefault()) != null, 150));

            // The first window holds the first sample (load 10) only; it starts at the minute of that sample.
            JObject aggregate = (JObject)JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(payload.FullName)))["events"][0]["9.01"];
            DateTime first = TestLoadMonitor.RunTimes[0];
            // The payload is decrypted before parsing, and its first event's 9.01 entry is the
            // aggregate; truncating the first sample time to its minute gives the window start, so
            // a sample at 10:04:37.2 gives 10:04:00.0, which must equal DT in the service's date
            // format.
            Assert.Equal(TimeUtils.FormatDateTime(first.AddTicks(-(first.Ticks % TimeSpan.TicksPerMinute))), (string)aggregate["DT"]);
            Assert.Equal("TestGroup", (string)aggregate["1"]);
            Assert.Equal("cpu0", (string)aggregate["2"]);
            // With one sample of 10, fields 4 and 5 both hold 10 and field 6 holds 1.
            Assert.Equal(10.0, (double)aggregate["4"]);
            Assert.Equal(10.0, (double)aggregate["5"]);
            Assert.Equal(1, (int)aggregate["6"]);
            // No .agg file is left in the monitor's aggregation folder once the window is saved
            // for upload.
            Assert.Empty(Directory.GetFiles(TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + "TestLoadMonitor", "*.agg"));

            // Running the retry transfer by hand uploads the saved file and empties the folder;
            // the record is then found in the Kinesis stream by its 9.01 key and window time.
            PersistorFactory.TransferRetryMonitorFolderFile();
            Assert.Empty(CloudUploaderHandler.RetryMonitorFolder.GetFiles("*.json"));
            Assert.Contains(KinesisStream.Records(), record => record.Contains("\"9.01\"") && record.Contains((string)aggregate["DT"]));
        }

        [Fact]
        public void WindowsAppsRunningTimeCollectsTheRunningProcessesIntoItsHistory()
        {
            // Waits for a non-empty history file, since the file may exist before anything is
            // written to it.
            Assert.True(ServiceSetup.WaitFor(() => File.Exists(MinuteJobsFixture.WinAppsHistory) && new FileInfo(MinuteJobsFixture.WinAppsHistory).Length > 0, 150));

            JArray apps = JArray.Parse(CryptoUtils.DecryptString(File.ReadAllText(MinuteJobsFixture.WinAppsHistory)));
            Assert.NotEmpty(apps);
            foreach (JToken app in apps.Select(a => a["7.50"]))
            {
                Assert.Equal("WindowsAppsRunningTime", (string)app["1"]);
                Assert.False(string.IsNullOrEmpty((string)app["4"]));
                // Each entry's field 6 lies between 0 and 60, and field 7 is 1.
                Assert.InRange((double)app["6"], 0, 60);
                Assert.Equal(1, (int)app["7"]);
            }
        }

        [Fact]
        public void MiniDumpWatcherCopiesTheDumpsOfTheRegistryFolderAndRecordsThem()
        {
            string copy = Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "crash1.dmp");
            // 90 seconds allows for the one-minute timer's first tick.
            Assert.True(ServiceSetup.WaitFor(() => File.Exists(copy), 90));

            Assert.Equal("dump", File.ReadAllText(copy));
            // The watcher records the name of the dump it handled in DriverCrashWatcher.dat; the
            // copy may appear before this record, hence a further short wait.
            var recorded = new ProviderStateFile(new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "DriverCrashWatcher.dat")));
            Assert.True(ServiceSetup.WaitFor(() => recorded.ReadFile() == "crash1.dmp", 5));
        }
    }
}
