using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class DataClassUtils
    {
        /// <summary>
        /// The record as JSON for a collection file of <paramref name="channelType"/> (the same for every
        /// channel), without the properties to ignore (compared ignoring case).
        /// </summary>
        public static JToken GetJsonRepresentationFromDataClass(DataClass value, DataUploadChannelType channelType, params string[] propertiesToIgnore)
        {
            JObject json = JObject.FromObject(value);
            foreach (JProperty property in json.Properties().ToList())
            {
                if ((propertiesToIgnore ?? new string[0]).Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    property.Remove();
                }
            }
            return json;
        }

        /// <summary>True for a data class key: numbers joined by dots, such as "7.50".</summary>
        public static bool IsValidDataClassKey(this string key)
        {
            return !string.IsNullOrWhiteSpace(key) && Regex.IsMatch(key.Trim(), @"^\d+(\.\d+)+$");
        }
    }
}
