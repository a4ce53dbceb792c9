/*
 * Runs the Core executable through CoreRunner to check its start-up guard and its data-collection
 * runs. A direct run of the built binary stops at the library hash check with exit code 99 before
 * any logging is set up; a named-pipe test drives the Core's InterProcessCommunication type
 * through reflection; the collection tests go through CoreRunner.Harness against a temporary
 * install made by MakeInstall, whose configuration MakeTestProviderAvailable edits to enable
 * CoreTestProvider. Each collection test snapshots the JSON folder, the Kinesis records or the log
 * before the run, compares only what was added, and removes its install in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Core
{
    /// <summary>The Core's start-up and its data-collection runs (the plain run, --onEnrollment).</summary>
    public class CoreRunTests
    {
        /// <summary>
        /// Adds a CoreTestProvider entry, marked available with frequency "0", to the
        /// configuration's providers object, which must already exist.
        /// </summary>
        private static void MakeTestProviderAvailable(JObject configuration)
        {
            configuration["providers"]["CoreTestProvider"] = new JObject { ["available"] = true, ["frequency"] = "0" };
        }

        [Fact]
        public void StartedCoreStopsAtTheDllHashCheck()
        {
            // Only FATAL files written from a second before the run onward are read, so older
            // error files in the shared data folder cannot satisfy the check.
            var before = DateTime.Now.AddSeconds(-1);

            Assert.Equal(99, CoreRunner.Run(CoreRunner.Bin, "TouchpointAnalyticsClient.exe", ""));

            var fatal = new DirectoryInfo(CoreRunner.DataFolder).GetFiles("FATAL-*.err").Where(f => f.LastWriteTime >= before)
                .Select(f => File.ReadAllText(f.FullName)).ToList();
            Assert.Contains(fatal, text => text.Contains("error-code :: 99") && text.Contains("Invalid or tampered assembly"));
        }

        [Fact]
        public void StartedCoreSetsUpNoLoggingBeforeTheDllHashCheck()
        {
            // Every listed library of this build fails the check, so none of them may run before it: log4net's set-up
            // would create the Core log.
            if (File.Exists(CoreRunner.LogFile)) File.Delete(CoreRunner.LogFile);

            Assert.Equal(99, CoreRunner.Run(CoreRunner.Bin, "TouchpointAnalyticsClient.exe", ""));

            Assert.False(File.Exists(CoreRunner.LogFile));
        }

        [Fact]
        public void ServicePipeConnectionIsTriedAgainAfterAFailedOne()
        {
            // The Core's connection to the service: its first attempt, on creation, finds no service listening.
            var type = Type.GetType("TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.InterProcessCommunication, TouchpointAnalyticsClient", true);
            // The type is reached only by reflection here, and GetType was called with
            // throwOnError set, so a missing type fails the test at once rather than giving null.
            object ipc = Activator.CreateInstance(type);
            Assert.False((bool)type.GetProperty("NamePipeConnected").GetValue(ipc));

            // A single-instance server is opened on the very pipe name the object reports, so the
            // second Connect finds a listener.
            using (var service = new NamedPipeServerStream((string)type.GetProperty("NamedPipeID").GetValue(ipc), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // Accepting asynchronously lets Connect run on this thread; the five-second wait
                // then confirms that the server side saw the client.
                var accepted = service.WaitForConnectionAsync();

                Assert.True((bool)type.GetMethod("Connect").Invoke(ipc, null));
                Assert.True(accepted.Wait(5000));
            }
        }

        [Fact]
        public void PlainRunWritesTheProviderFilesAndUploadsThemToKinesis()
        {
            string install = CoreRunner.MakeInstall(MakeTestProviderAvailable);
            var app = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ExternalAppData, "CoreTest", "CoreTestApp.dll"));
            Directory.CreateDirectory(CoreRunner.JsonFolder);
            // Files already in the JSON folder are remembered so that only this run's output is
            // checked and then deleted.
            var before = new HashSet<string>(Directory.GetFiles(CoreRunner.JsonFolder));
            var written = new List<string>();
            try
            {
                // HPAppsProvider reports the maker's apps; the one put here is new to it.
                app.Directory.Create();
                // The test assembly itself is copied in as the app's DLL; its name, CoreTestApp,
                // is what the 7.52 file must then mention.
                File.Copy(typeof(TestPlugins.CoreTestProvider).Assembly.Location, app.FullName, true);
                File.Delete(new HPAppsProvider().FindStateFileForProvider().FullName);
                // The code's own test setting keeps the uploaded files, so that they can be looked at.
                File.WriteAllText(TestingProperties.FilePath, "{\"JsonRetention\": true}");
                var records = CoreRunner.KinesisRecords();

                Assert.Equal(0, CoreRunner.Harness("", install));

                written = Directory.GetFiles(CoreRunner.JsonFolder).Where(f => !before.Contains(f)).ToList();
                // Written file names begin with the data class key and the provider name;
                // Assert.Single also fails if the run wrote two such files.
                string provider = Assert.Single(written, f => Path.GetFileName(f).StartsWith("99.1_CoreTestProvider_"));
                string apps = Assert.Single(written, f => Path.GetFileName(f).StartsWith("7.52_HPAppsProvider_"));
                Assert.Contains("CoreTestApp", File.ReadAllText(apps));
                var uploaded = CoreRunner.KinesisRecordsSince(records);
                // Each written file's full text must equal one uploaded record, so the upload
                // sends the files unchanged.
                Assert.Contains(File.ReadAllText(provider), uploaded);
                Assert.Contains(File.ReadAllText(apps), uploaded);
            }
            finally
            {
                // written stays empty if the run failed before it was filled, and the cleanup then
                // deletes nothing from the JSON folder.
                written.ForEach(File.Delete);
                File.Delete(TestingProperties.FilePath);
                app.Directory.Delete(true);
                CoreRunner.RemoveInstall(install);
            }
        }

        [Fact]
        public void OnEnrollmentRunCollectsAndUploadsNothing()
        {
            string install = CoreRunner.MakeInstall(MakeTestProviderAvailable);
            try
            {
                // A missing JSON folder counts as zero files, both before and after the run.
                var files = Directory.Exists(CoreRunner.JsonFolder) ? Directory.GetFiles(CoreRunner.JsonFolder).Length : 0;
                var records = CoreRunner.KinesisRecords();
                long log = CoreRunner.LogLength;

                Assert.Equal(0, CoreRunner.Harness("--onEnrollment", install));

                // The log line shows that the enrollment run picked no provider even though
                // CoreTestProvider is configured as available.
                Assert.Contains("Running 0 provider(s)", CoreRunner.LogSince(log));
                Assert.Equal(files, Directory.Exists(CoreRunner.JsonFolder) ? Directory.GetFiles(CoreRunner.JsonFolder).Length : 0);
                // No new record may carry CoreTestProvider's 99.1 key.
                Assert.DoesNotContain(CoreRunner.KinesisRecordsSince(records), r => r.Contains("\"99.1\""));
            }
            finally
            {
                CoreRunner.RemoveInstall(install);
            }
        }

        [Fact]
        public void WithheldAnalyticsConsentCollectsNothingAndLogsTheEvent()
        {
            string events = Path.Combine(Path.GetTempPath(), "core-tests-events-" + Guid.NewGuid().ToString("N"));
            // The consent file denies analytics but grants deployer consent; its file URI replaces
            // the consent configuration URL so the Core reads it from disk.
            string consent = Path.Combine(Path.GetTempPath(), "core-tests-consent-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(consent, "{\"analyticsConsent\": false, \"deployerConsent\": true}");
            string install = CoreRunner.MakeInstall(configuration =>
            {
                MakeTestProviderAvailable(configuration);
                configuration["cloud"]["consentConfigurationUrl"] = new Uri(consent).AbsoluteUri;
            });
            try
            {
                var records = CoreRunner.KinesisRecords();

                // MONO_EVENTLOG_TYPE with a local: path makes Mono write event-log entries as
                // files under that folder, which the test then reads.
                Assert.Equal(0, CoreRunner.Harness("", install, new Dictionary<string, string> { ["MONO_EVENTLOG_TYPE"] = "local:" + events }));

                Assert.DoesNotContain(CoreRunner.KinesisRecordsSince(records), r => r.Contains("\"99.1\""));
                var entries = Directory.GetFiles(events, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
                // One entry must carry both the collection decision and the CoreCollectionDisabled
                // code, written as its integer instance ID.
                Assert.Contains(entries, e => e.Contains("ShouldCollect: False") && e.Contains("InstanceID: " + (int)WindowsEventCodes.CoreCollectionDisabled));
            }
            finally
            {
                CoreRunner.RemoveInstall(install);
                File.Delete(consent);
                if (Directory.Exists(events)) Directory.Delete(events, true);
            }
        }
    }
}
