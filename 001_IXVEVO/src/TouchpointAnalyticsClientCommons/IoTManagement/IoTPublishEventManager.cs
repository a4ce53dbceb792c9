using System;
using System.IO;
using IoTDeviceClient;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement
{
    /// <summary>
    /// Publishes messages to the device's IoT topics. The broker's place is the setting "iot.brokerFolder"
    /// (a relative one lies under the data folder).
    /// </summary>
    public sealed class IoTPublishEventManager
    {
        private const string BrokerFolderSetting = "iot.brokerFolder";
        private const string DefaultBrokerFolder = "IoTBroker";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IoTPublishEventManager));
        private static readonly Lazy<IoTPublishEventManager> _instance = new Lazy<IoTPublishEventManager>(() => new IoTPublishEventManager());

        private IoTPublishEventManager()
        {
        }

        public static IoTPublishEventManager Instance => _instance.Value;

        // The connection to the broker the configuration names now.
        internal static IoTDeviceConnection Connect()
        {
            string folder = TaConfigurationFile.Instance.ReadString(BrokerFolderSetting);
            if (string.IsNullOrWhiteSpace(folder)) folder = DefaultBrokerFolder;
            return new IoTDeviceConnection(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, folder));
        }

        /// <summary>
        /// Publishes the payload to the topic; false for an empty payload. Throws <see cref="IoTException"/>
        /// when the broker does not take the message.
        /// </summary>
        public bool PublishData(string payload, string topicKey)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                LOG.Debug($"Nothing to publish to '{topicKey}'");
                return false;
            }
            try
            {
                Connect().Publish(topicKey, payload);
                LOG.Debug($"Published {payload.Length} characters to '{topicKey}'");
                return true;
            }
            catch (Exception ex)
            {
                throw new IoTException($"Unable to publish to '{topicKey}' :: {ex.Message}", ex);
            }
        }
    }
}
