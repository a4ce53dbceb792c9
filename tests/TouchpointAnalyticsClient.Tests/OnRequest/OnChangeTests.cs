/*
 * Runs the on-change executer end to end. Each test applies a configuration through Configure,
 * attaches a network-change publisher with a test subscriber as an on-change sender, and then
 * either checks whether that sender's handler is registered or publishes and waits for the
 * subscriber's data to appear on Kinesis or on the IoT "onchange" topic. The constructor attaches
 * the executer to the configuration file, so every later Configure call reaches it and changes
 * which senders are registered. The configuration file, the registration and the executer are all
 * singletons, so a sender attached in one test stays attached in the tests after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Service.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Service.OnRequest;
using TestPlugins;
using Xunit;
using static TouchpointAnalyticsClient.Tests.OnRequest.OnRequestEnvironment;

namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    public class OnChangeTests
    {
        public OnChangeTests()
        {
            // SendersFollowTheConfiguredDataClassesAndTheSwitch re-configures and then checks
            // Registered at once; it depends on this attachment for the executer to react to each
            // TaConfigurationFile.Notify.
            TaConfigurationFile.Instance.Attach(OnChangeExecuter.Instance); // as the service does
        }

        // A network-change publisher with a subscriber of data class 98.1, attached as an on-change sender the way
        // the event monitors attach the publishers they load.
        private static NetworkChangedPublisher AttachedPublisher(string model, object data)
        {
            var publisher = new NetworkChangedPublisher(new PublisherSetting { MonitorModel = model, Available = true }, MonitorType.Network);
            // Whatever is put in Data is what a publish hands on, so a marker placed here can be
            // searched for in the uploaded records.
            publisher.AddSubscription(new OnChangeTestSubscriber { Data = data });
            OnChangeEventRegistration.Instance.AttachNotificationSender(publisher);
            return publisher;
        }

        /// <summary>
        /// True once the handler for this sender has been registered, either by RegisterEvents or
        /// by a later configuration naming its data class.
        /// </summary>
        private static bool Registered(NetworkChangedPublisher publisher) =>
            OnChangeEventRegistration.Instance.GetOnChangeEventHandlerSet[publisher.Name].EventRegistered;

        [Theory]
        [InlineData("Kinesis")]
        [InlineData("IoT")]
        public void NetworkChangeUploadsTheConfiguredDataClassOnTheConfiguredChannel(string channel)
        {
            // A fresh GUID on each run; KinesisRecords reads the stream from TRIM_HORIZON, so
            // records left by earlier runs cannot satisfy the wait.
            string marker = Guid.NewGuid().ToString();
            // The theory's channel value is spliced into channelType, e.g. "IoT" gives
            // 'channelType': 'IoT', and into the monitor model "OnChangeIoT".
            Configure("{'onChange': {'channelType': '" + channel + "', 'dataClasses': [{'dataClassKey': '98.1'}]}}");
            var publisher = AttachedPublisher("OnChange" + channel, new { marker });
            var orchestrator = new OnRequestDataCollectionOrchestrator(new CancellationTokenSource());
            orchestrator.AttachOrchestrator(OnChangeExecuter.Instance);
            // Registration must come after AttachOrchestrator, or the orchestrator has no
            // on-change executer to register.
            orchestrator.RegisterEvents(); // as the service starts its on-request executers
            Assert.True(Registered(publisher));

            publisher.Publish(); // what the publisher does on a network change

            // A Kinesis record counts only if it also holds the quoted key "98.1". WaitFor polls
            // every 500 ms for up to 60 s.
            Assert.True(WaitFor(() => channel == "IoT"
                ? IoTMessages("onchange").Any(m => m.ToString().Contains(marker))
                : KinesisRecords().Any(r => r.Contains(marker) && r.Contains("\"98.1\""))));
        }

        [Fact]
        public void DataWhosePayloadCouldNotBeMadeIsUploadedOnTheNextPass()
        {
            string marker = Guid.NewGuid().ToString();
            const string config = "{'onChange': {'channelType': 'Kinesis', 'dataClasses': [{'dataClassKey': '98.1'}]}}";
            Configure(config);
            var publisher = AttachedPublisher("OnChangeRetried", new { marker });
            OnChangeExecuter.Instance.RegisterEvents();
            // A file where the payload folder belongs, so the first pass cannot write the payload.
            string payloadDir = Path.Combine(OnChangeExecuter.Instance.ExecuterDataDir.FullName, "payload", "kinesis");
            // Creates the parent folder so that File.WriteAllText below can place a file at the
            // payload path.
            Directory.CreateDirectory(Path.GetDirectoryName(payloadDir));
            // An existing payload folder is moved aside so that a plain file can take its path;
            // the finally block moves it back.
            if (Directory.Exists(payloadDir)) Directory.Move(payloadDir, payloadDir + ".aside");
            File.WriteAllText(payloadDir, "");
            try
            {
                publisher.Publish();
                string jsonDir = Path.Combine(OnChangeExecuter.Instance.ExecuterDataDir.FullName, "JsonFile");
                // The collected data still lands in JsonFile, which shows the data was kept even
                // though its payload could not be written.
                Assert.True(WaitFor(() => Directory.Exists(jsonDir) && Directory.GetFiles(jsonDir).Any(f => File.ReadAllText(f).Contains(marker))));
                // The finally block removes the blocking file, so the failed pass has to be over
                // first; otherwise this same pass could still write the payload.
                OnChangeExecuter.Instance.CanCollect(); // returns once the pass has ended
            }
            finally
            {
                File.Delete(payloadDir);
                if (Directory.Exists(payloadDir + ".aside")) Directory.Move(payloadDir + ".aside", payloadDir);
            }

            Configure(config); // a new configuration starts the next pass

            // Gives 30 s instead of the 60 s default for the next pass to pick up the kept JSON
            // file and upload it.
            Assert.True(WaitFor(() => KinesisRecords().Any(r => r.Contains(marker)), 30));
        }

        [Fact]
        public void SendersFollowTheConfiguredDataClassesAndTheSwitch()
        {
            // With an empty dataClasses list, no sender matches, so RegisterEvents leaves this
            // publisher unregistered.
            Configure("{'onChange': {'dataClasses': []}}");
            var publisher = AttachedPublisher("OnChangeConfigured", new { value = 1 });
            OnChangeExecuter.Instance.RegisterEvents();
            Assert.False(Registered(publisher));

            Configure("{'onChange': {'dataClasses': [{'dataClassKey': '98.1'}]}}");
            Assert.True(Registered(publisher));

            // 98.9 matches no subscriber of this publisher, so the new configuration unregisters
            // it again.
            Configure("{'onChange': {'dataClasses': [{'dataClassKey': '98.9'}]}}");
            Assert.False(Registered(publisher));

            // With enable false, the executer refuses both collection and registration, even
            // though 98.1 is listed.
            Configure("{'onChange': {'enable': false, 'dataClasses': [{'dataClassKey': '98.1'}]}}");
            Assert.False(OnChangeExecuter.Instance.CanCollect());
            Assert.False(OnChangeExecuter.Instance.RegisterEvents());
        }
    }
}
