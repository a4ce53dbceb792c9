using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public static class DataClassJsonExtension
    {
        /// <summary>
        /// Each record (a data class or a JSON object) as <c>{dataClassKey: record}</c>, serialized with the
        /// given serializer; null and empty records are left out.
        /// </summary>
        public static IEnumerable<JObject> ConvertToJobjectsWithDataClassAsKey<T>(this IEnumerable<T> records, string dataClassKey, JsonSerializer serializer)
        {
            var result = new List<JObject>();
            foreach (T record in records ?? Enumerable.Empty<T>())
            {
                if (record == null) continue;
                JToken value = record as JToken ?? JToken.FromObject(record, serializer ?? JsonSerializer.CreateDefault());
                if (!(value is JObject item) || !item.HasValues) continue;
                result.Add(new JObject { [dataClassKey] = item.DeepClone() });
            }
            return result;
        }

        /// <summary>
        /// Copies of the objects without the named properties (compared ignoring case); null objects are left out.
        /// </summary>
        public static IEnumerable<JObject> RemoveTokens(this IEnumerable<JObject> items, params string[] names)
        {
            var result = new List<JObject>();
            foreach (JObject item in items ?? Enumerable.Empty<JObject>())
            {
                if (item == null) continue;
                var copy = (JObject)item.DeepClone();
                foreach (JProperty property in copy.Properties().Where(p => (names ?? new string[0]).Contains(p.Name, System.StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    property.Remove();
                }
                result.Add(copy);
            }
            return result;
        }
    }
}
