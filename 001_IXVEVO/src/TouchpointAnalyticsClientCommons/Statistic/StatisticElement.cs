/*
 * Turns the values one property takes across a group of JSON samples into one result per attached
 * operation. The constructor fixes the lookup name and the operation list. Compute gathers the
 * usable numbers through TryGetNumber and passes that same list to every operation, so each
 * operation gets an empty list when no sample held a number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Serialization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    /// <summary>
    /// The statistics of one aggregated property: its operations over the property's values in a group of
    /// samples. The values are read from the serialized samples under the property's JSON name.
    /// </summary>
    public class StatisticElement
    {
        private readonly StatisticsAttribute[] _operations;

        public StatisticElement(PropertyInfo property, StatisticsAttribute[] operations)
        {
            // A [JsonProperty] name, searched on inherited declarations too, takes precedence over
            // the CLR name, so the lookup key matches the property's serialized name.
            Name = property.GetCustomAttribute<JsonPropertyAttribute>(true)?.PropertyName ?? property.Name;
            // A null array gives results with an empty Operations list.
            _operations = operations ?? new StatisticsAttribute[0];
        }

        /// <summary>
        /// The JSON name of the property.
        /// </summary>
        public string Name { get; }

        public StatisticResult Compute(IEnumerable<JObject> samples)
        {
            List<double> values = new List<double>();
            foreach (JObject sample in samples)
            {
                // Samples that lack the property or hold a non-numeric value are skipped, not
                // counted as zero. For example, values 2, "x" and 4 average to 3.
                if (TryGetNumber(sample[Name], out double value))
                {
                    values.Add(value);
                }
            }

            return new StatisticResult
            {
                Property = Name,
                Operations = _operations.Select(o => new OperationResult { AttributeId = o.AttributeId, Value = o.Compute(values) }).ToList()
            };
        }

        private static bool TryGetNumber(JToken token, out double value)
        {
            value = 0;
            if (token == null)
            {
                return false;
            }
            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    value = token.Value<double>();
                    return true;
                case JTokenType.Boolean:
                    // true counts as 1 and false as 0, so an Average over a boolean property gives
                    // the share of true samples.
                    value = token.Value<bool>() ? 1 : 0;
                    return true;
                case JTokenType.String:
                    // Parsing uses the invariant culture without thousands separators, so "1.5"
                    // reads as 1.5 on any locale and "1,5" is skipped.
                    return double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                default:
                    // JSON nulls, objects, arrays and all other token types yield no value.
                    return false;
            }
        }
    }
}
