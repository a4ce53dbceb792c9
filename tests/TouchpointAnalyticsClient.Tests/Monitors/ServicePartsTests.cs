using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.HPCaaSClientLib;
using IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary;
using IXVEVO.TouchpointAnalyticsClient.Service;
using TestPlugins;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class ServicePartsTests
    {
        private class Service : IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService
        {
            public void Command(TaServiceCommand command) => OnCustomCommand((int)command);
        }

        // Mono names the native thread after the managed one (cut to 15 characters).
        private static bool NetshWorkerRunning() =>
            Directory.GetDirectories("/proc/self/task").Any(task => File.ReadAllText(Path.Combine(task, "comm")).Trim() == "NetshNativeApiW");

        [Fact]
        public void NetshCommandsStartAndStopTheNetshWorker()
        {
            var service = new Service();
            service.Command(TaServiceCommand.StartNetshNativeCommand);
            Assert.True(ServiceSetup.WaitFor(NetshWorkerRunning, 5));
            service.Command(TaServiceCommand.StartNetshNativeCommand);
            Assert.Equal(1, Directory.GetDirectories("/proc/self/task").Count(task => File.ReadAllText(Path.Combine(task, "comm")).Trim() == "NetshNativeApiW"));

            service.Command(TaServiceCommand.StopNetshNativeCommand);
            Assert.True(ServiceSetup.WaitFor(() => !NetshWorkerRunning(), 5));
        }

        [Fact]
        public void ExternalAppsAndCaaSAreLoadedStartedAndStoppedWithTheService()
        {
            string folder = Path.Combine(TouchpointAnalyticsClientConstants.ExternalAppData, "MonitorTests");
            Directory.CreateDirectory(folder);
            File.Copy(typeof(TestExternalApp).Assembly.Location, Path.Combine(folder, "TestPlugins.dll"), true);
            TestExternalApp.StartCalls = TestExternalApp.StopCalls = 0;
            var caas = new CaaSOrchestrator();
            try
            {
                Assert.False(caas.Start());
                var host = ServiceSetup.Start(caas, new HPExternalAppOrchestrator());
                Assert.True(TestExternalApp.StartCalls >= 1);
                Assert.Equal(0, TestExternalApp.StopCalls);

                host.StopOrchestrator();
                Assert.Equal(TestExternalApp.StartCalls, TestExternalApp.StopCalls);
                Assert.False(caas.Stop());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MiniDumpHandlerCopiesOnlyTheDumpsItHasNotRecorded()
        {
            string dumps = Path.Combine(Path.GetTempPath(), "minidumps-" + Guid.NewGuid().ToString("N"));
            string data = TouchpointAnalyticsClientConstants.DriverCrashDataFolder;
            FileSystemUtils.DirectoryDelete(new DirectoryInfo(data), true, true);
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(dumps);
            try
            {
                File.WriteAllText(Path.Combine(dumps, "a.dmp"), "first");
                Assert.True(new MiniDumpHandler(dumps).CopyDumpFiles());

                File.WriteAllText(Path.Combine(dumps, "a.dmp"), "again");
                File.WriteAllText(Path.Combine(dumps, "b.dmp"), "second");
                File.WriteAllText(Path.Combine(dumps, "b.txt"), "no dump");
                Assert.True(new MiniDumpHandler(dumps).CopyDumpFiles());

                Assert.Equal("first", File.ReadAllText(Path.Combine(data, "a.dmp")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(data, "b.dmp")));
                Assert.False(File.Exists(Path.Combine(data, "b.txt")));
                var recorded = new ProviderStateFile(new FileInfo(Path.Combine(data, "DriverCrashWatcher.dat"))).ReadFile();
                Assert.Equal(new[] { "a.dmp", "b.dmp" }, recorded.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
            finally
            {
                Directory.Delete(dumps, true);
            }
        }
    }
}
