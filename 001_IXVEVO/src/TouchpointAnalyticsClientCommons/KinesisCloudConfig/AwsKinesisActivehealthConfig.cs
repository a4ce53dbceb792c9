using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig
{
    /// <summary>
    /// The stream the collected device data goes to: settings under "cloud.kinesis.activehealth".
    /// </summary>
    public class AwsKinesisActivehealthConfig : AbsAwsKinesisCloudConfig
    {
        public const string SECTION = "cloud.kinesis.activehealth";

        public AwsKinesisActivehealthConfig(TaConfigurationFile configuration) : base(configuration)
        {
        }

        protected override string ConfigurationSection => SECTION;
    }
}
