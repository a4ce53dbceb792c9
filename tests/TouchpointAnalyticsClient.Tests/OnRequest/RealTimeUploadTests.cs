/*
 * Tests the real-time payload uploader. Manager sets the v0 enabled flag through Configure, then
 * notifies a new manager with the resolver's configuration; after that, UploadPayload sends a JSON
 * payload on Kinesis or on IoT. Enabled uploads must return true and be found at once, disabled
 * uploads must return false on both channels and send nothing, and a Kinesis upload with
 * transmission off must return false.
 */
using System;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Service.RealTime;
using Newtonsoft.Json.Linq;
using Xunit;
using static TouchpointAnalyticsClient.Tests.OnRequest.OnRequestEnvironment;

namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    public class RealTimeUploadTests
    {
        // The manager the service attaches to the resolver, after the resolver handed on the configuration.
        private static RealTimePayloadUploadManager Manager(bool enabled)
        {
            // bool.ToString gives "True", and ToLower turns it into the JSON literal true, e.g.
            // 'enabled': true.
            Configure("{'realTimeUploadManagement': {'v0': {'enabled': " + enabled.ToString().ToLower() + "}}}");
            var manager = new RealTimePayloadUploadManager();
            // The manager reads the flag only through this notification, so it has to follow
            // Configure.
            manager.Notified(ProviderConfigResolverPublisher.Instance);
            return manager;
        }

        /// <summary>
        /// IoT payloads are looked for on the "incident" topic; Kinesis records are matched by the
        /// marker alone.
        /// </summary>
        private static bool Sent(DataUploadChannelType channel, string marker) => channel == DataUploadChannelType.IoT
            ? IoTMessages("incident").Any(m => m.ToString().Contains(marker))
            : KinesisRecords().Any(r => r.Contains(marker));

        [Theory]
        [InlineData(DataUploadChannelType.Kinesis)]
        [InlineData(DataUploadChannelType.IoT)]
        public void EnabledUploadSendsThePayloadAtOnceOnItsChannel(DataUploadChannelType channel)
        {
            string marker = Guid.NewGuid().ToString();

            Assert.True(Manager(true).UploadPayload(channel, new JObject { ["realTime"] = marker }.ToString()));

            // There is no WaitFor here: the payload is expected to be on its channel by the time
            // UploadPayload returns.
            Assert.True(Sent(channel, marker));
        }

        [Fact]
        public void DisabledUploadSendsNothing()
        {
            string marker = Guid.NewGuid().ToString();
            var manager = Manager(false);

            Assert.False(manager.UploadPayload(DataUploadChannelType.Kinesis, new JObject { ["realTime"] = marker }.ToString()));
            Assert.False(manager.UploadPayload(DataUploadChannelType.IoT, new JObject { ["realTime"] = marker }.ToString()));

            // Both channels are checked, so a disabled upload that was sent on either one fails
            // the test.
            Assert.False(Sent(DataUploadChannelType.Kinesis, marker) || Sent(DataUploadChannelType.IoT, marker));
        }

        [Fact]
        public void UploadIsFalseWhenTheChannelDoesNotTakeThePayload()
        {
            var manager = Manager(true);
            BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = false; // the Kinesis uploader sends nothing
            try
            {
                Assert.False(manager.UploadPayload(DataUploadChannelType.Kinesis, new JObject { ["realTime"] = Guid.NewGuid().ToString() }.ToString()));
            }
            finally
            {
                // Transmission is a static state, so it is turned back on for the tests that
                // follow, whatever the assert did.
                BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = true;
            }
        }
    }
}
