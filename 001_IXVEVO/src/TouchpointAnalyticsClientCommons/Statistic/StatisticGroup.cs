using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    /// <summary>
    /// How the samples of a monitor are aggregated: the samples with the same values of the key properties
    /// form a group, and each group gives one evaluation with the statistics of the aggregated properties.
    /// </summary>
    public class StatisticGroup
    {
        private const char KeySeparator = '\u001F';

        private readonly List<string> _keys = new List<string>();
        private readonly List<StatisticElement> _statistics = new List<StatisticElement>();
        private string _sampleCountKey;

        /// <summary>
        /// Adds a key property by its JSON name; the sample-count property is no key but gets the number of
        /// samples of each group.
        /// </summary>
        public void AddKey(string name, bool isSampleCountProperty)
        {
            if (isSampleCountProperty)
            {
                _sampleCountKey = name;
            }
            else
            {
                _keys.Add(name);
            }
        }

        public void AddStatistic(StatisticElement statisticElement)
        {
            _statistics.Add(statisticElement);
        }

        /// <summary>
        /// One evaluation per group of <paramref name="samples"/>, in the order the groups first appear.
        /// </summary>
        public List<Evaluation> Evaluate(IEnumerable<JObject> samples, string classId, string timestamp)
        {
            var groups = samples.Where(s => s != null)
                .GroupBy(s => string.Join(KeySeparator.ToString(), _keys.Select(k => s[k]?.ToString(Formatting.None) ?? string.Empty)));

            List<Evaluation> evaluations = new List<Evaluation>();
            foreach (var group in groups)
            {
                List<JObject> groupSamples = group.ToList();
                Evaluation evaluation = new Evaluation { ClassId = classId, Timestamp = timestamp };
                foreach (string key in _keys)
                {
                    evaluation.GroupKeys[key] = groupSamples[0][key]?.DeepClone() ?? JValue.CreateNull();
                }
                if (_sampleCountKey != null)
                {
                    evaluation.SampleCount[_sampleCountKey] = groupSamples.Count;
                }
                evaluation.Statistics = _statistics.Select(s => s.Compute(groupSamples)).ToList();
                evaluations.Add(evaluation);
            }
            return evaluations;
        }
    }
}
