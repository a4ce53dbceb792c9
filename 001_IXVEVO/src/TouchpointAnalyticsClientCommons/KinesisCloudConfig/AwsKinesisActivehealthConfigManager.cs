using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig
{
    /// <summary>
    /// Gives the Kinesis settings of the collected data as the configuration has them now. Each call makes
    /// a new object, so a caller that sets its partition key does not change another caller's.
    /// </summary>
    public class AwsKinesisActivehealthConfigManager
    {
        private static readonly Lazy<AwsKinesisActivehealthConfigManager> _instance =
            new Lazy<AwsKinesisActivehealthConfigManager>(() => new AwsKinesisActivehealthConfigManager());

        public static AwsKinesisActivehealthConfigManager Instance => _instance.Value;

        public AbsAwsKinesisCloudConfig GetLatestConfig()
        {
            return new AwsKinesisActivehealthConfig(TaConfigurationFile.Instance);
        }
    }
}
