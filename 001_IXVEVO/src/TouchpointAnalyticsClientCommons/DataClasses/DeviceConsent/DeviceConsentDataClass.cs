/*
 * Builds one device-consent record from a consent record, which Json.NET writes under the names
 * "1" to "4" and "DT".
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.DeviceConsent
{
    /// <summary>
    /// The device-consent data class (7.51): the consent the device gave, as sent to the cloud.
    /// </summary>
    public class DeviceConsentDataClass : DataClass
    {
        public const string DataClassKey = "7.51";

        /// <summary>
        /// A null record gives both consents false, null deployers and ConsentDate at
        /// DateTime.MinValue. The record's own DateTime is always the UTC time of construction, not
        /// the consent date.
        /// </summary>
        public DeviceConsentDataClass(ConsentRecord record)
        {
            AnalyticsConsent = record?.AnalyticsConsent ?? false;
            DeployerConsent = record?.DeployerConsent ?? false;
            Deployers = record?.Deployers;
            ConsentDate = record?.ConsentDate ?? default(DateTime);
            DateTime = DateTime.UtcNow;
        }

        public override string ClassVersion => "1.0";

        [JsonProperty("1")]
        public bool AnalyticsConsent { get; set; }

        [JsonProperty("2")]
        public bool DeployerConsent { get; set; }

        [JsonProperty("3")]
        public string Deployers { get; set; }

        [JsonProperty("4")]
        public DateTime ConsentDate { get; set; }

        /// <summary>
        /// Overrides the base DateTime only to give it the JSON name "DT".
        /// </summary>
        [JsonProperty("DT")]
        public override DateTime DateTime { get; set; }
    }
}
