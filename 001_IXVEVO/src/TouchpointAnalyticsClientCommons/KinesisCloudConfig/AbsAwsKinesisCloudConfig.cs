using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig
{
    /// <summary>
    /// A Kinesis data stream and the settings to reach it, read from the configuration section that the
    /// concrete class names (keys serviceUrl, region, streamName, accessKey, secretKey, partitionKey).
    /// </summary>
    public abstract class AbsAwsKinesisCloudConfig : ICloudConfig
    {
        protected AbsAwsKinesisCloudConfig(TaConfigurationFile configuration)
        {
            ServiceUrl = configuration?.ReadString(ConfigurationSection + ".serviceUrl");
            Region = configuration?.ReadString(ConfigurationSection + ".region");
            StreamName = configuration?.ReadString(ConfigurationSection + ".streamName");
            AccessKey = configuration?.ReadString(ConfigurationSection + ".accessKey");
            SecretKey = configuration?.ReadString(ConfigurationSection + ".secretKey");
            PartitionKey = configuration?.ReadString(ConfigurationSection + ".partitionKey");
        }

        /// <summary>The dotted path of the settings in the configuration.</summary>
        protected abstract string ConfigurationSection { get; }

        public string Name => StreamName;

        public string ServiceUrl { get; set; }

        public string Region { get; set; }

        public string StreamName { get; set; }

        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        /// <summary>The partition key of the records put with this configuration.</summary>
        public string PartitionKey { get; set; }

        public override string ToString() => $"Kinesis stream '{StreamName}' at {ServiceUrl} ({Region})";
    }
}
