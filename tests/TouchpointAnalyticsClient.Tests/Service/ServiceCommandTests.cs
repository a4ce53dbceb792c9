/*
 * Drives the service object held in the test process through its custom commands and a session
 * logon. Each test checks what the handler leaves behind: the line it appends to
 * serviceoutput.txt, a Core process started through ClientManagement, files deleted or downloaded,
 * and records received by the Kinesis endpoint of the on-request environment. Each test gets a
 * service prepared by InProcess.StartedService and a start time that LastOutputLine uses to reject
 * lines written earlier. Files on disk are shared, so each test first resets the files it later
 * checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Service;
using TaService = IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService;
using TouchpointAnalyticsClient.Tests.OnRequest;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Service
{
    /// <summary>
    /// The custom commands and session changes, sent to the service object as the service manager sends them
    /// (OnCustomCommand with the command's number, OnSessionChange); mono-service cannot pass them to a running service.
    /// </summary>
    public class ServiceCommandTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so every test gets its own freshly
        /// prepared service object.
        /// </summary>
        private readonly TaService _service = InProcess.StartedService();
        /// <summary>
        /// Taken after the service is prepared; LastOutputLine accepts only lines stamped no
        /// earlier than one second before this.
        /// </summary>
        private readonly DateTime _start = DateTime.Now;

        /// <summary>
        /// The enum is cast to int because OnCustomCommand is invoked by reflection with the
        /// command's number, as the service manager passes it.
        /// </summary>
        private void Send(TaServiceCommand command) => InProcess.Call(_service, "OnCustomCommand", (int)command);

        [Fact]
        public void ExecuteNowStartsTheCoreAndWritesItsLine()
        {
            // Captured first so AssertCoreRan can tell the Core this command starts from whatever
            // ClientManagement held before.
            var before = InProcess.LastCore;

            Send(TaServiceCommand.ExecuteNow);

            Assert.Equal("Running client now", InProcess.LastOutputLine(_start));
            InProcess.AssertCoreRan(InProcess.LastCore, before);
        }

        [Fact]
        public void CleanAndExecuteNowDeletesTheProviderExecutionsThenStartsTheCore()
        {
            // Writing the file first makes the later Exists check prove that the command deleted
            // it, rather than that it was never there.
            File.WriteAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, "{}");
            var before = InProcess.LastCore;

            Send(TaServiceCommand.CleanAndExecuteNow);

            // The expected text ends with a space, and Assert.Equal compares the whole line
            // exactly.
            Assert.Equal("Deleting providerexecutions.json and running client now ", InProcess.LastOutputLine(_start));
            Assert.False(File.Exists(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath));
            InProcess.AssertCoreRan(InProcess.LastCore, before);
        }

        [Fact]
        public void PrintNextExectionWritesTheTimeTheSchedulerComputed()
        {
            // A last run of today keeps the scheduler from starting a Core when it is initialised,
            // so its only effect here is the computed next run.
            Scheduler.SaveLastRun(DateTime.Now);
            InProcess.Call(_service, "InitScheduler");
            object scheduler = InProcess.Get(_service, "_scheduler");
            try
            {
                // The test polls for up to 30 seconds until NextRunTime leaves its default value,
                // and only then sends the command.
                Assert.True(ServiceHost.Wait(() => Scheduler.NextRunTime(scheduler) != default(DateTime), 30), "nothing scheduled");

                Send(TaServiceCommand.PrintNextExection);

                // The printed time must match, in this format and to the second, the choice
                // NextComputed makes between today's and tomorrow's time.
                Assert.Equal($"Next execution is scheduled to: {Scheduler.NextComputed(scheduler):yyyy-MM-dd HH:mm:ss}", InProcess.LastOutputLine(_start));
            }
            finally
            {
                // The timer is disposed in finally, so it cannot start a Core later in the test
                // process even when an assertion fails.
                Scheduler.StopTimer(scheduler);
            }
        }

        /// <summary>A data file whose upload failed before, waiting in the retry folder (alone).</summary>
        private static string FailedFile(out string marker)
        {
            // Transmission is switched on for the uploads these tests expect, and the retry folder
            // is emptied so the new file is the only one waiting.
            BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = true;
            var retry = CloudUploaderHandler.RetryFolder;
            if (retry.Exists) retry.Delete(true);
            retry.Create();
            // A fresh GUID in both the file name and the content lets the test find this exact
            // upload among all Kinesis records.
            marker = Guid.NewGuid().ToString();
            string failed = Path.Combine(retry.FullName, "failed-" + marker + ".json");
            File.WriteAllText(failed, CryptoUtils.EncryptString("{\"failedUpload\":\"" + marker + "\"}"));
            return failed;
        }

        [Fact]
        public void DownloadConfigAndUploadFailedFilesTakesTheConfigurationAndUploadsTheFailedFile()
        {
            string failed = FailedFile(out string marker);
            // Deleting the downloaded configuration first makes the later Exists check prove that
            // the command downloaded it again.
            File.Delete(TaConfigDownloader.DownloadedFilePath);

            Send(TaServiceCommand.DownloadConfigAndUploadFailedFiles);

            Assert.True(File.Exists(TaConfigDownloader.DownloadedFilePath), "the configuration was not downloaded");
            Assert.False(File.Exists(failed), "the failed file is still waiting");
            Assert.Contains(OnRequestEnvironment.KinesisRecords(), record => record.Contains(marker));
        }

        [Fact]
        public void LogonUploadsTheFailedFilesOnlyBehindAUserAuthenticatedProxy()
        {
            string failed = FailedFile(out string marker);
            // SessionChangeDescription has no public constructor, so its non-public one is called
            // with the logon reason and session id 1.
            var logon = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SessionChangeReason.SessionLogon, 1 }, null);

            InProcess.Call(_service, "OnSessionChange", logon);
            // With the bundled configuration, a logon leaves the failed file where it is.
            Assert.True(File.Exists(failed), "uploaded without a user-authenticated proxy");

            // Only this flag changes before the same logon is sent again, so the upload that
            // follows rests on it alone.
            TaConfigurationFile.Instance._jsonObject["proxy"]["enableUserAuthProxy"] = true;
            InProcess.Call(_service, "OnSessionChange", logon);
            Assert.False(File.Exists(failed), "the failed file is still waiting");
            Assert.Contains(OnRequestEnvironment.KinesisRecords(), record => record.Contains(marker));
        }
    }
}
