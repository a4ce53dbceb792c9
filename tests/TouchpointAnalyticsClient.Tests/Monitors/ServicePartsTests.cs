/*
 * Covers parts of the service outside the monitor groups: the Windows apps running time
 * collection, the netsh worker thread, external apps together with the CaaS orchestrator, and the
 * copying of minidump files. Some of these tests use Linux paths, such as copies of /bin/sleep run
 * as processes and thread names read from /proc. The Windows apps tests either call the collection
 * by reflection or drive the orchestrator's notifications directly, then read the encrypted
 * history file at MinuteJobsFixture.WinAppsHistory. The class has no constructor or Dispose, so
 * tests that change consent or configuration restore it in their own finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.HPCaaSClientLib;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Service;
using Newtonsoft.Json.Linq;
using TestPlugins;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class ServicePartsTests
    {
        /// <summary>
        /// Subclass that exposes the service's protected OnCustomCommand, so tests can send
        /// commands to an unstarted service.
        /// </summary>
        private class Service : IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService
        {
            /// <summary>
            /// The enum value is passed as the integer command code.
            /// </summary>
            public void Command(TaServiceCommand command) => OnCustomCommand((int)command);
        }

        private const string WindowsApps = "IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime.WindowsAppsRunningTimeOrchestrator";

        /// <summary>One cycle of the Windows apps running time (of an hour), as the orchestrator's timer runs it.</summary>
        private static void CollectWindowsApps()
        {
            try
            {
                // The collection type is looked up by name in the service assembly, reached
                // through a public type in it. GetType's true argument makes it throw when the
                // name is missing, and the static method runs with 3600 seconds and the group
                // name.
                typeof(IXVEVO.TouchpointAnalyticsClient.Service.Monitors.MonitorsOrchestrator).Assembly
                    .GetType("IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime.WindowsAppsRunningTimeCollection", true)
                    .GetMethod("StartCollection").Invoke(null, new object[] { 3600.0, "WindowsAppsRunningTime" });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the collection's own exception instead of the reflection wrapper, so
                // tests can assert on its type, such as IOException.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Decrypts the history and keeps each app's "7.50" object, whose fields "4", "I" and "7"
        /// the tests read.
        /// </summary>
        private static JToken[] WindowsAppsHistory() =>
            JArray.Parse(CryptoUtils.DecryptString(File.ReadAllText(MinuteJobsFixture.WinAppsHistory))).Select(app => app["7.50"]).ToArray();

        /// <summary>The Windows apps running time every minute, (not) available; notified as the service does it.</summary>
        private static void ConfigureWindowsApps(bool available)
        {
            ServiceSetup.Configure(@"{ monitorGroups: [ { Description: 'WindowsAppsRunningTime', GroupVersion: '1.0', SamplePeriod: 1, AggregationPeriod: 1,
                SamplePointsMin: 1, TransferData: 1, TransferType: 'Synched', AggregationType: 'NotAligned', Monitors: [ 'WindowsAppsRunningTime' ],
                available: " + available.ToString().ToLower() + " } ] }");
            // Notifying after each write lets subscribed orchestrators act on the new setting.
            ProviderConfigResolverPublisher.Instance.Notify();
        }

        [Fact]
        public void WindowsAppsCountEveryProcessOfAnImage()
        {
            // A unique image name, so its history entry can be found by file name alone.
            string image = Path.Combine(Path.GetTempPath(), "tasl" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Copying sleep gives an image that only this test's two processes run.
            File.Copy("/bin/sleep", image);
            var older = Process.Start(image, "60");
            // The two processes start two seconds apart, one older and one newer.
            Thread.Sleep(2000);
            var newer = Process.Start(image, "60");
            try
            {
                // With no history file to begin with, the entry comes from this cycle alone.
                File.Delete(MinuteJobsFixture.WinAppsHistory);
                CollectWindowsApps();
                JToken app = WindowsAppsHistory().Single(a => (string)a["4"] == Path.GetFileName(image));
                Assert.Equal(2, (int)app["I"]);
            }
            finally
            {
                // Killed in finally so that the 60-second sleeps don't outlive a failed test.
                older.Kill();
                newer.Kill();
                File.Delete(image);
            }
        }

        [Fact]
        public void AWindowsAppsCycleThatCannotOpenItsHistoryLetsTheNextCycleRun()
        {
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.HistoryFolder);
            // An empty history file exists, so the stream below can hold it open.
            File.WriteAllText(MinuteJobsFixture.WinAppsHistory, "");
            // Another holder of the file: first it can't be read, then it can't be written.
            foreach (FileShare share in new[] { FileShare.None, FileShare.Read })
            {
                // The stream is disposed before the next cycle, so only the first cycle meets the
                // held file.
                using (new FileStream(MinuteJobsFixture.WinAppsHistory, FileMode.Open, FileAccess.Read, share))
                {
                    // The IOException reaches the test through the rethrow in CollectWindowsApps.
                    Assert.ThrowsAny<IOException>(() => CollectWindowsApps());
                }
                // Wait returns false after 30 seconds, which catches a cycle that hangs on state
                // left behind by the failed one.
                Assert.True(Task.Run(() => CollectWindowsApps()).Wait(TimeSpan.FromSeconds(30)), $"the cycle after one with the history shared as {share} ended");
            }
            // The cycles that ran after the failures wrote app entries.
            Assert.NotEmpty(WindowsAppsHistory());
        }

        [Fact]
        public void WindowsAppsNotifiedTwiceBeforeTheirFirstMinuteCollectOncePerTick()
        {
            ServiceSetup.Consent(true);
            ConfigureWindowsApps(true);
            // Deleted so that the first non-empty history comes from the first tick.
            File.Delete(MinuteJobsFixture.WinAppsHistory);
            // Created but not started through a host; the test notifies it directly.
            var orchestrator = ServiceSetup.Orchestrator(WindowsApps);
            try
            {
                // Both notifications come while the registration waits for the next whole minute.
                while (DateTime.Now.Second > 50) Thread.Sleep(500);
                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);
                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);

                // The first tick comes a minute after that minute; the next one a minute later.
                Assert.True(ServiceSetup.WaitFor(() => File.Exists(MinuteJobsFixture.WinAppsHistory) && new FileInfo(MinuteJobsFixture.WinAppsHistory).Length > 0, 130));
                // Five more seconds give any second collection of the same tick time to write
                // before the history is checked.
                Thread.Sleep(5000);
                // After one tick, every app's "7" value is expected to be 1; the test name ties
                // this to collecting once per tick.
                Assert.All(WindowsAppsHistory(), app => Assert.Equal(1, (int)app["7"]));
            }
            finally
            {
                // No host was made here, so the test stops the orchestrator and restores the
                // configuration itself.
                orchestrator.Stop();
                ServiceSetup.Restore();
            }
        }

        [Fact]
        public void WindowsAppsDisallowedBeforeTheirFirstMinuteAreNotScheduled()
        {
            ServiceSetup.Consent(true);
            ConfigureWindowsApps(true);
            var orchestrator = ServiceSetup.Orchestrator(WindowsApps);
            try
            {
                while (DateTime.Now.Second > 50) Thread.Sleep(500);
                // The time of the notifications, used below to find the whole minute that the
                // registration waits for.
                DateTime now = DateTime.Now;
                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);
                // The second notification carries the disabled setting before that minute arrives.
                ConfigureWindowsApps(false);
                ((ISubscriber<ProviderConfigResolverPublisher>)orchestrator).Notified(ProviderConfigResolverPublisher.Instance);

                // The registration waits for the next whole minute.
                Thread.Sleep(now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute)).AddMinutes(1).AddSeconds(3) - DateTime.Now);
                // The private timer is read by reflection, so the field name must match the
                // orchestrator's. For example, now = 10:12:40 is cut to 10:12:00, and adding a
                // minute and 3 seconds ends the sleep at about 10:13:03.
                var timer = (System.Timers.Timer)orchestrator.GetType().GetField("_dataCollectionTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(orchestrator);
                // A timer that is still disabled just after the whole minute shows the withdrawn
                // group was never scheduled.
                Assert.False(timer.Enabled);
            }
            finally
            {
                orchestrator.Stop();
                ServiceSetup.Restore();
            }
        }

        // Mono names the native thread after the managed one (cut to 15 characters).
        private static bool NetshWorkerRunning() =>
            Directory.GetDirectories("/proc/self/task").Any(task => File.ReadAllText(Path.Combine(task, "comm")).Trim() == "NetshNativeApiW");

        [Fact]
        public void NetshCommandsStartAndStopTheNetshWorker()
        {
            // The service is created but not started; commands go straight to OnCustomCommand.
            var service = new Service();
            service.Command(TaServiceCommand.StartNetshNativeCommand);
            Assert.True(ServiceSetup.WaitFor(NetshWorkerRunning, 5));
            // A second start command must not add a second worker thread.
            service.Command(TaServiceCommand.StartNetshNativeCommand);
            // Counts threads by name rather than checking presence, so a duplicate worker fails
            // the test.
            Assert.Equal(1, Directory.GetDirectories("/proc/self/task").Count(task => File.ReadAllText(Path.Combine(task, "comm")).Trim() == "NetshNativeApiW"));

            service.Command(TaServiceCommand.StopNetshNativeCommand);
            // The stop command ends the worker thread within five seconds.
            Assert.True(ServiceSetup.WaitFor(() => !NetshWorkerRunning(), 5));
        }

        [Fact]
        public void ExternalAppsAndCaaSAreLoadedStartedAndStoppedWithTheService()
        {
            // The test plug-in is copied into its own folder under the external app data, for the
            // external app orchestrator to load.
            string folder = Path.Combine(TouchpointAnalyticsClientConstants.ExternalAppData, "MonitorTests");
            Directory.CreateDirectory(folder);
            File.Copy(typeof(TestExternalApp).Assembly.Location, Path.Combine(folder, "TestPlugins.dll"), true);
            // Static counters, reset so the checks below count only this test's calls.
            TestExternalApp.StartCalls = TestExternalApp.StopCalls = 0;
            var caas = new CaaSOrchestrator();
            try
            {
                // CaaS Start and Stop are both expected to report false here, while the host still
                // starts and stops it with the others.
                Assert.False(caas.Start());
                var host = ServiceSetup.Start(caas, new HPExternalAppOrchestrator());
                Assert.True(TestExternalApp.StartCalls >= 1);
                Assert.Equal(0, TestExternalApp.StopCalls);

                host.StopOrchestrator();
                // Once the host stops, every start of the external app has a matching stop.
                Assert.Equal(TestExternalApp.StartCalls, TestExternalApp.StopCalls);
                Assert.False(caas.Stop());
            }
            finally
            {
                // Removes the copied plug-in so later runs load no leftover app.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MiniDumpHandlerCopiesOnlyTheDumpsItHasNotRecorded()
        {
            string dumps = Path.Combine(Path.GetTempPath(), "minidumps-" + Guid.NewGuid().ToString("N"));
            string data = TouchpointAnalyticsClientConstants.DriverCrashDataFolder;
            // Starts from an empty crash data folder, so only this test's copies and record file
            // are in it.
            FileSystemUtils.DirectoryDelete(new DirectoryInfo(data), true, true);
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(dumps);
            try
            {
                File.WriteAllText(Path.Combine(dumps, "a.dmp"), "first");
                // The first pass copies a.dmp and records its name.
                Assert.True(new MiniDumpHandler(dumps).CopyDumpFiles());

                // a.dmp gets new content but is already recorded, b.dmp is new, and b.txt lacks
                // the .dmp extension.
                File.WriteAllText(Path.Combine(dumps, "a.dmp"), "again");
                File.WriteAllText(Path.Combine(dumps, "b.dmp"), "second");
                File.WriteAllText(Path.Combine(dumps, "b.txt"), "no dump");
                Assert.True(new MiniDumpHandler(dumps).CopyDumpFiles());

                // Still "first": the recorded dump was not copied again.
                Assert.Equal("first", File.ReadAllText(Path.Combine(data, "a.dmp")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(data, "b.dmp")));
                Assert.False(File.Exists(Path.Combine(data, "b.txt")));
                // The record file lists the copied dump names, one per line.
                var recorded = new ProviderStateFile(new FileInfo(Path.Combine(data, "DriverCrashWatcher.dat"))).ReadFile();
                // Exactly a.dmp and b.dmp, so a.dmp was recorded once and b.txt not at all.
                Assert.Equal(new[] { "a.dmp", "b.dmp" }, recorded.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
            finally
            {
                // Only the temporary dumps folder is removed; the crash data folder stays until
                // the next run clears it.
                Directory.Delete(dumps, true);
            }
        }
    }
}
