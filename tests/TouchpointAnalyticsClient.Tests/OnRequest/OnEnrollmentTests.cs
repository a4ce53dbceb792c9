/*
 * Checks the on-enrollment executer, which is driven by an orchestrator and notified by the
 * configuration file; the constructor attaches it to both. Enroll writes the agent's
 * DeviceEnrolled registry value and then restarts the orchestrator's events, because the flag is
 * read when the handler registers. The main test expects an unenrolled device to lose its
 * collected data folder, and an enrolled one to upload data classes 98.3, 98.2 and 98.5 exactly
 * once each, with no second upload after a restart. The other test checks CanCollect against
 * enable, the whitelists and the deployer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment;
using IXVEVO.TouchpointAnalyticsClient.Service.OnRequest;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TestPlugins;
using Xunit;
using static TouchpointAnalyticsClient.Tests.OnRequest.OnRequestEnvironment;

namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    public class OnEnrollmentTests
    {
        /// <summary>
        /// CreateSubKey opens the key or creates it. Writing under LocalMachine needs rights to
        /// that hive.
        /// </summary>
        private const string AgentKey = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        /// <summary>
        /// The folder the test expects to be deleted once the device reports that it is not
        /// enrolled.
        /// </summary>
        private static readonly string DataFolder = TouchpointAnalyticsClientConstants.OnEnrollmentDirInfo.FullName;

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own
        /// orchestrator and cancellation source.
        /// </summary>
        private readonly OnRequestDataCollectionOrchestrator _orchestrator = new OnRequestDataCollectionOrchestrator(new CancellationTokenSource());

        public OnEnrollmentTests()
        {
            _orchestrator.AttachOrchestrator(OnEnrollmentExecuter.Instance);
            TaConfigurationFile.Instance.Attach(OnEnrollmentExecuter.Instance); // as the service does
        }

        // The device-management agent's enrollment flag, then a stop and start of the service's on-request executers:
        // the executer's event handler looks at the flag when it registers.
        private void Enroll(bool enrolled)
        {
            using (var agent = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                // Stored as the string "True" or "False", which is what bool.ToString returns.
                agent.SetValue("DeviceEnrolled", enrolled.ToString());
            }
            // Unregistering first makes RegisterEvents register again, and registering is when the
            // flag is looked at.
            _orchestrator.UnRegisterEvents();
            _orchestrator.RegisterEvents();
        }

        [Fact]
        public void EnrollmentCollectsTheServiceCoreAndDatabaseDataOnce()
        {
            string marker = Guid.NewGuid().ToString();
            // Copies the test plug-ins into the Providers folder under the executable path, so the
            // configured provider data classes have something to collect.
            InstallPlugins(Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "Providers"));
            // A row in the table that dataTablesRetention maps to data class 98.5 below; that row
            // is what the database provider should upload.
            new SQLiteDataTable("OnEnrollmentTest").AddEvents(new[] { new JObject { ["marker"] = marker } });
            try
            {
                // A device that is not enrolled (collection off meanwhile): what was collected before is dropped.
                Configure("{'onEnrollment': {'enable': false}}");
                // The folder is created first, so its removal can be seen as the result of the
                // unenrolled registration.
                Directory.CreateDirectory(DataFolder);
                Enroll(false);
                Thread.Sleep(TimeSpan.FromSeconds(2)); // the agent's flag is looked at once on registering
                Assert.False(Directory.Exists(DataFolder));

                // The waits below find the 98.3 and 98.2 uploads by this marker, which is handed
                // over through that environment variable.
                Environment.SetEnvironmentVariable(EnrollmentTestRecord.MarkerVariable, marker);
                Configure(@"{'onEnrollment': {'channelType': 'Kinesis',
                    'serviceProviders': {'dataClassesInfo': [{'dataClassKey': '98.3'}]},
                    'coreProviders': {'dataClassesInfo': [{'dataClassKey': '98.2'}]},
                    'dbProviders': {'dataClassesInfo': [{'dataClassKey': '98.5'}]}},
                  'dataTablesRetention': [{'dataClassKey': '98.5', 'tableName': 'OnEnrollmentTest'}]}");
                Enroll(true);

                // Counts the records that hold both the marker and the quoted key; for example, a
                // record with the marker and "98.5" counts only toward uploads("98.5").
                Func<string, int> uploads = key => KinesisRecords().Count(r => r.Contains(marker) && r.Contains("\"" + key + "\""));
                Assert.True(WaitFor(() => uploads("98.3") == 1 && uploads("98.2") == 1 && uploads("98.5") == 1));

                // A second restart on the same enrolled device; after 10 s each count must still
                // be 1, so collection happens only once.
                Enroll(true); // the service starts again on the enrolled device
                Thread.Sleep(TimeSpan.FromSeconds(10));
                Assert.Equal(new[] { 1, 1, 1 }, new[] { uploads("98.3"), uploads("98.2"), uploads("98.5") });
            }
            finally
            {
                // Leaves no registered handler and no DeviceEnrolled value behind. DeleteValue
                // with false does not throw when the value is already gone.
                _orchestrator.UnRegisterEvents();
                using (var agent = Registry.LocalMachine.CreateSubKey(AgentKey))
                {
                    agent.DeleteValue("DeviceEnrolled", false);
                }
            }
        }

        [Fact]
        public void NothingIsCollectedWhenTheConfigurationOrTheDeployerDoesNotAllowIt()
        {
            Configure("{'onEnrollment': {'enable': true}}");
            Assert.True(OnEnrollmentExecuter.Instance.CanCollect());

            Configure("{'onEnrollment': {'enable': false}}");
            Assert.False(OnEnrollmentExecuter.Instance.CanCollect());

            // Whitelists that match no device and no tenant are enough to stop collection; enable
            // keeps the bundled configuration's value, since Configure merges into it.
            Configure("{'onEnrollment': {'whitelistedSN': ['no-such-device'], 'whitelistedTenantId': ['no-such-tenant']}}");
            Assert.False(OnEnrollmentExecuter.Instance.CanCollect());

            Configure("{'onEnrollment': {'enable': true}}");
            // Any deployer value other than the one Configure sets stops collection. The finally
            // block restores it for the tests that follow.
            BaseTouchpointAnalyticsClientPropertiesIni.Deployers = "Other";
            try
            {
                Assert.False(OnEnrollmentExecuter.Instance.CanCollect());
            }
            finally
            {
                BaseTouchpointAnalyticsClientPropertiesIni.Deployers = "TPM";
            }
        }
    }
}
