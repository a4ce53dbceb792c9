using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// The "onJobService" section of the configuration: whether cloud jobs are run, for which tenants ("*" for all),
    /// the channel and compression of their data, how often failed uploads and pending jobs are retried, the data
    /// classes the service collects on request, and each job type's <see cref="JobServiceType"/> (keys compared
    /// without case).
    /// </summary>
    public class OnJobServiceConfig : IOnRequestConfig
    {
        private const string ConfigTag = "onJobService";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnJobServiceConfig));

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("whitelistedTenantId")]
        public List<string> WhitelistedTenantId { get; set; } = new List<string>();

        [JsonProperty("channelType")]
        public DataUploadChannelType ChannelType { get; set; } = DataUploadChannelType.IoT;

        [JsonProperty("shouldCompress")]
        public bool ShouldCompress { get; set; }

        [JsonProperty("retryUploadFilesTimespan")]
        public TimeSpan RetryUploadFilesTimespan { get; set; } = TimeSpan.FromMinutes(30);

        [JsonProperty("retryJobProcessingTimespan")]
        public TimeSpan RetryJobProcessingTimespan { get; set; } = TimeSpan.FromMinutes(30);

        [JsonProperty("serviceDataClasses")]
        public Dictionary<string, OnRequestDataClassActionModel> ServiceDataClasses { get; set; }
            = new Dictionary<string, OnRequestDataClassActionModel>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("jobServiceType")]
        public Dictionary<string, JobServiceType> JobServiceType { get; set; }
            = new Dictionary<string, JobServiceType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The section as it is now, as a new object (a disabled one when the section is missing or unreadable).
        /// </summary>
        public static OnJobServiceConfig RefreshConfiguration()
        {
            OnJobServiceConfig config = null;
            try
            {
                config = TaConfigurationFile.Instance.ReadObject<OnJobServiceConfig>(ConfigTag);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read the '{ConfigTag}' configuration :: {ex.Message}");
            }
            return config ?? new OnJobServiceConfig();
        }

        /// <summary>
        /// True when cloud jobs are enabled and the tenant is allow-listed (or "*" is).
        /// </summary>
        public bool CanCollect(string tenantId, ILog log)
        {
            if (!Enable)
            {
                log?.Info("The job service is disabled by configuration");
                return false;
            }
            if (WhitelistedTenantId?.Contains("*") == true || WhitelistedTenantId?.Contains(tenantId ?? string.Empty, StringComparer.OrdinalIgnoreCase) == true)
            {
                return true;
            }
            log?.Info($"Tenant '{tenantId}' is not allowed for the job service");
            return false;
        }
    }
}
