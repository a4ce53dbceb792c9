using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// The "onChangeTrigger" section of the configuration: whether data classes are collected on change,
    /// for which tenants ("*" for all), on which channel, and what is done with each data class of the
    /// Core and of the service (keys compared without case).
    /// </summary>
    public class OnChangeTriggerConfig : IOnRequestConfig
    {
        private const string ConfigTag = "onChangeTrigger";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeTriggerConfig));
        private static readonly object _opsMutex = new object();
        private static OnChangeTriggerConfig _instance = new OnChangeTriggerConfig();

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("whitelistedTenantId")]
        public List<string> WhitelistedTenantId { get; set; } = new List<string>();

        [JsonProperty("channelType")]
        public DataUploadChannelType ChannelType { get; set; } = DataUploadChannelType.Kinesis;

        [JsonProperty("shouldCompress")]
        public bool ShouldCompress { get; set; }

        [JsonProperty("coreDataClasses")]
        public Dictionary<string, OnChangeTriggerDataClassModel> CoreDataClasses { get; set; }
            = new Dictionary<string, OnChangeTriggerDataClassModel>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("serviceDataClasses")]
        public Dictionary<string, OnChangeTriggerDataClassModel> ServiceDataClasses { get; set; }
            = new Dictionary<string, OnChangeTriggerDataClassModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The section as last read by <see cref="RefreshConfiguration"/>; a disabled one until then, or
        /// when the section is missing or unreadable.
        /// </summary>
        public static OnChangeTriggerConfig Instance
        {
            get
            {
                lock (_opsMutex) return _instance;
            }
        }

        public static OnChangeTriggerConfig RefreshConfiguration()
        {
            OnChangeTriggerConfig config = null;
            try
            {
                config = TaConfigurationFile.Instance.ReadObject<OnChangeTriggerConfig>(ConfigTag);
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read the '{ConfigTag}' configuration :: {ex.Message}");
            }
            lock (_opsMutex)
            {
                _instance = config ?? new OnChangeTriggerConfig();
                return _instance;
            }
        }

        /// <summary>
        /// True when collection on change is enabled and the tenant is allow-listed (or "*" is).
        /// </summary>
        public bool CanCollect(string tenantId, ILog log)
        {
            if (!Enable)
            {
                log?.Info("On-change trigger collection is disabled by configuration");
                return false;
            }
            if (WhitelistedTenantId?.Contains("*") == true || WhitelistedTenantId?.Contains(tenantId ?? string.Empty, StringComparer.OrdinalIgnoreCase) == true)
            {
                return true;
            }
            log?.Info($"Tenant '{tenantId}' is not allowed for on-change trigger collection");
            return false;
        }
    }
}
