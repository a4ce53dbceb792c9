using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The "onEnrollment" section of the configuration: whether data is collected once after the device
    /// enrolls, for which devices, tenants and plans ("*" for all), on which channel, and which data classes
    /// of the core, service and database providers.
    /// </summary>
    public class OnEnrollmentConfig : IOnRequestConfig
    {
        private const string ConfigTag = "onEnrollment";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentConfig));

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

        [JsonProperty("shouldCompress")]
        public bool ShouldCompress { get; set; }

        [JsonProperty("coreProviders")]
        public OnEnrollmentProvidersConfig CoreProviders { get; set; }

        [JsonProperty("serviceProviders")]
        public OnEnrollmentProvidersConfig ServiceProviders { get; set; }

        [JsonProperty("dbProviders")]
        public OnEnrollmentProvidersConfig DBProviders { get; set; }

        /// <summary>
        /// The section as the configuration holds it now; null when it is missing or unreadable.
        /// </summary>
        public static OnEnrollmentConfig GetConfig()
        {
            try
            {
                return TaConfigurationFile.Instance.ReadObject<OnEnrollmentConfig>(ConfigTag);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read the '{ConfigTag}' configuration :: {ex.Message}");
                return null;
            }
        }
    }
}
