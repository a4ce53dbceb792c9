using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// The "onChange" section of the configuration: whether changed data is uploaded, for which devices,
    /// tenants and plans ("*" for all), on which channel, and for which data classes.
    /// </summary>
    public class OnChangeConfig : IOnRequestConfig
    {
        private const string ConfigTag = "onChange";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeConfig));

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("whitelistedSN")]
        public List<string> WhitelistedSN { get; set; } = new List<string>();

        [JsonProperty("whitelistedTenantId")]
        public List<string> WhitelistedTenantId { get; set; } = new List<string>();

        [JsonProperty("planAllowed")]
        public List<string> PlanAllowed { get; set; } = new List<string>();

        [JsonProperty("channelType")]
        public DataUploadChannelType ChannelType { get; set; } = DataUploadChannelType.Kinesis;

        [JsonProperty("dataClasses")]
        public List<OnChangeDataClassModel> DataClasses { get; set; }

        /// <summary>
        /// The configured data class with this key (case is ignored); null when it is not configured.
        /// </summary>
        public OnChangeDataClassModel this[string dataClassKey] =>
            DataClasses?.FirstOrDefault(dc => string.Equals(dc?.DataClassKey, dataClassKey, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The section as the configuration holds it now; null when it is missing or unreadable.
        /// </summary>
        public static OnChangeConfig Instance
        {
            get
            {
                try
                {
                    return TaConfigurationFile.Instance.ReadObject<OnChangeConfig>(ConfigTag);
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to read the '{ConfigTag}' configuration :: {ex.Message}");
                    return null;
                }
            }
        }
    }
}
