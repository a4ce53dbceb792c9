/*
 * Holds what is recorded for one library file found by HPAppsProvider; the JsonProperty attributes
 * set the short keys written to JSON in place of the property names.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// One external app of the maker found on the device.
    /// </summary>
    public class ExternalAppDataClass : DataClass
    {
        public const string DataClassKey = "7.52";

        public override string ClassVersion => "1.0";

        [JsonProperty("1")]
        public string AppName { get; set; }

        [JsonProperty("2")]
        public string ProductName { get; set; }

        [JsonProperty("3")]
        public string FileVersion { get; set; }

        [JsonProperty("4")]
        public string ProductVersion { get; set; }

        /// <summary>
        /// The file's length in bytes, as read by the provider.
        /// </summary>
        [JsonProperty("5")]
        public long Size { get; set; }

        [JsonProperty("DT")]
        public override DateTime DateTime { get; set; }
    }
}
