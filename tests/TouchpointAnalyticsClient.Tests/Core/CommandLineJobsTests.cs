/*
 * Runs the Core's command-line jobs (--uninstall, --prepare-update, --finalize-update, --farewell,
 * --set-account, --install) through CoreRunner and checks their exit codes and side effects: other
 * processes ended, folders deleted, messages received by a HEPServer.exe process, new Kinesis
 * records and new log lines. Jobs that talk to HEP run inside WithHepServer, which starts the
 * server on the pipe named after the product code, waits for its first output line, runs the job
 * and then returns the text the server wrote to a temp file. Each test snapshots shared state
 * (records, log length, key bytes) before the job and compares against it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Core
{
    /// <summary>The Core's command-line jobs.</summary>
    public class CommandLineJobsTests
    {
        /// <summary>
        /// The pipe name is the installer's product code without its braces; the same text prefixes
        /// each message the server records, as the Suspend and Resume checks show.
        /// </summary>
        private static readonly string HepPipe = TaInstallerUtils.PRODUCT_CODE.Trim('{', '}');

        /// <summary>Runs <paramref name="job"/> with the HEP stand-in listening; gives what the stand-in received.</summary>
        private static string WithHepServer(Func<int> job, int expectedExitCode)
        {
            // The server writes what it receives into this temp file, which the finally block
            // deletes whatever the outcome.
            string received = Path.GetTempFileName();
            var listening = new ManualResetEventSlim();
            // Any output line from the server is taken as the sign that it is listening, so the
            // event is set on the first one.
            var hep = CoreRunner.Start(CoreRunner.Bin, "HEPServer.exe", $"{HepPipe} \"{received}\"", output: line => listening.Set());
            try
            {
                // Waits up to 30 seconds; without it the job could run before the pipe exists and
                // the server would record nothing.
                Assert.True(listening.Wait(30000), "the HEP stand-in did not start");
                Assert.Equal(expectedExitCode, job());
                return File.ReadAllText(received);
            }
            finally
            {
                // The server may still be running after the job, so it is killed rather than left
                // holding the pipe for the next test.
                if (!hep.HasExited) hep.Kill();
                File.Delete(received);
            }
        }

        [Fact]
        public void UninstallEndsOtherCoreProcessesAndDeletesTheDataFolder()
        {
            // The machine key goes with the data folder; it is put back for the processes (this one too) that hold it.
            string key = Path.Combine(CoreRunner.DataFolder, "enigma.key");
            // Null when no key file exists, in which case nothing is written back afterwards.
            byte[] keyBytes = File.Exists(key) ? File.ReadAllBytes(key) : null;
            if (Directory.Exists(CoreRunner.DataFolder)) Directory.Delete(CoreRunner.DataFolder, true);
            Directory.CreateDirectory(CoreRunner.JsonFolder);
            // A Core started by mono is named after mono here: a process that carries the Core's name stands for another Core.
            string folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, TouchpointAnalyticsClientConstants.ExeName));
            // Runs sleep for 120 seconds under the Core's executable name; the uninstall must end
            // it, which WaitForExit(5000) checks long before it would exit on its own.
            var other = Process.Start(new ProcessStartInfo(Path.Combine(folder, TouchpointAnalyticsClientConstants.ExeName), "120") { UseShellExecute = false });
            try
            {
                Assert.Equal(0, CoreRunner.Run(CoreRunner.Bin, "TouchpointAnalyticsClient.exe", "--uninstall"));

                Assert.True(other.WaitForExit(5000));
                Assert.False(Directory.Exists(CoreRunner.DataFolder));
            }
            finally
            {
                if (!other.HasExited) other.Kill();
                Directory.Delete(folder, true);
                if (keyBytes != null)
                {
                    Directory.CreateDirectory(CoreRunner.DataFolder);
                    File.WriteAllBytes(key, keyBytes);
                }
            }
        }

        [Fact]
        public void PrepareUpdateSuspendsHepMonitoring()
        {
            // The job must exit 0 and the server's file must contain a Suspend message addressed
            // to the product pipe.
            string received = WithHepServer(() => CoreRunner.Run(CoreRunner.Bin, "TouchpointAnalyticsClient.exe", "--prepare-update"), 0);

            Assert.Contains($"{HepPipe}:Suspend:", received);
        }

        [Fact]
        public void HepConnectionFailsWithoutAServer()
        {
            // A fresh random pipe name means no server listens on it, so Connect is expected to
            // return false.
            Assert.False(new HEPHelper().Connect("no-hep-server-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void FinalizeUpdateResumesHepMonitoringAndCleansTheGpuClientInfo()
        {
            Directory.CreateDirectory(CoreRunner.DataFolder);
            // An empty JSON object is enough to create the GPU client info file that
            // --finalize-update must then delete.
            File.WriteAllText(GraphicsManufacturerHelper.FilePath, "{}");

            string received = WithHepServer(() => CoreRunner.Harness("--finalize-update"), 0);

            Assert.Contains($"{HepPipe}:Resume:", received);
            Assert.False(File.Exists(GraphicsManufacturerHelper.FilePath));
        }

        [Fact]
        public void FarewellUploadsTheDeviceConsentAndDeletesTheJsonFolder()
        {
            // A run records the consent that the farewell then reports.
            Assert.Equal(0, CoreRunner.Harness("--onEnrollment"));
            Directory.CreateDirectory(CoreRunner.JsonFolder);
            File.WriteAllText(Path.Combine(CoreRunner.JsonFolder, "left-over.json"), "{}");
            // Records present before the farewell are captured so that only those added by it are
            // searched.
            var records = CoreRunner.KinesisRecords();

            Assert.Equal(0, CoreRunner.Harness("--farewell"));

            // Exactly one new record may carry the 7.51 key; it must hold a unit and a first event
            // whose 7.51 entry has a field 1.
            var farewell = JObject.Parse(Assert.Single(CoreRunner.KinesisRecordsSince(records), r => r.Contains("\"7.51\"")));
            Assert.NotNull(farewell["unit"]);
            Assert.NotNull(farewell["events"][0]["7.51"]["1"]);
            Assert.False(Directory.Exists(CoreRunner.JsonFolder));
        }

        [Fact]
        public void SetAccountStoresTheNameAndNeedsOne()
        {
            // The name is random for each run, so a matching AccountName can only have come from
            // this call.
            string name = "account-" + Guid.NewGuid().ToString("N");

            Assert.Equal(0, CoreRunner.Harness("--set-account " + name));
            Assert.Equal(name, TouchpointAnalyticsClientGeneralConfiguration.AccountName);

            // SET_ACCOUNT_INCORRECT_ARGUMENT (500), of which a Linux exit status keeps the low byte.
            Assert.Equal(500 & 0xFF, CoreRunner.Harness("--set-account"));
        }

        [Fact]
        public void InstallRunsTheServiceInstallerAndFailsToStartTheService()
        {
            // The log length before the run marks where LogSince starts reading, so only this
            // install's lines are checked.
            long log = CoreRunner.LogLength;

            // SERVICE_INSTALLATION_FAILED: Mono has no service control manager to start the installed service with.
            Assert.Equal(7, CoreRunner.Harness("--install"));

            string written = CoreRunner.LogSince(log);
            // The log shows the installer resolved the service binary next to the Core in the bin
            // folder before it tried to start the service.
            Assert.Contains("Service binary: " + Path.Combine(CoreRunner.Bin, "TouchpointAnalyticsClientService.exe"), written);
            Assert.Contains("Starting service", written);
        }
    }
}
