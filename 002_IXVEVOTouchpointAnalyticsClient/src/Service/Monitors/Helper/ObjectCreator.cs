using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Helper
{
    /// <summary>
    /// Reads a saved monitor (the JSON of an aggregation file, see Commons.Monitoring.Monitor): its
    /// evaluations, their key values, sample counts, statistics and operation results.
    /// </summary>
    public class ObjectCreator
    {
        private readonly JObject _monitor;
        private readonly JArray _evaluations;

        public ObjectCreator(JObject monitor)
        {
            _monitor = monitor ?? new JObject();
            _evaluations = _monitor["Evaluations"] as JArray ?? new JArray();
        }

        public int NumberOfEvaluations => _evaluations.Count;

        /// <summary>
        /// The description of the monitor group the monitor ran in.
        /// </summary>
        public object MonitorGroupName => (string)_monitor["MonitorGroup"];

        /// <summary>
        /// The start of the aggregated window.
        /// </summary>
        public object Timestamp => (string)_monitor["Timestamp"];

        /// <summary>
        /// Adds the key values of the evaluation to <paramref name="target"/>.
        /// </summary>
        public JObject BindGroupKeyData(int evaluation, JObject target)
        {
            return Bind(Evaluation(evaluation)["GroupKeys"] as JObject, target);
        }

        /// <summary>
        /// Adds the sample-count property of the evaluation (if any) to <paramref name="target"/>.
        /// </summary>
        public JObject BindSampleCountKeyData(int evaluation, JObject target)
        {
            return Bind(Evaluation(evaluation)["SampleCount"] as JObject, target);
        }

        /// <summary>
        /// The timestamp of the evaluation (the monitor's when it has none), to put in <paramref name="target"/>.
        /// </summary>
        public object BindTimeStampData(int evaluation, JObject target)
        {
            return (string)Evaluation(evaluation)["Timestamp"] ?? Timestamp;
        }

        public string GetEvaluationClassId(int evaluation)
        {
            return (string)Evaluation(evaluation)["ClassId"] ?? (string)_monitor["DataClassKey"];
        }

        public int GetNumberOfStatisticsForEvaluation(int evaluation)
        {
            return Statistics(evaluation).Count;
        }

        public int GetNumberOfOperation(int evaluation, int statistic)
        {
            return Operations(evaluation, statistic).Count;
        }

        public string GetAttributeId(int evaluation, int statistic, int operation)
        {
            return (string)Operations(evaluation, statistic)[operation]["AttributeId"];
        }

        public JToken GetOperationValue(int evaluation, int statistic, int operation)
        {
            return Operations(evaluation, statistic)[operation]["Value"]?.DeepClone() ?? JValue.CreateNull();
        }

        private JObject Evaluation(int evaluation)
        {
            return _evaluations[evaluation] as JObject ?? new JObject();
        }

        private JArray Statistics(int evaluation)
        {
            return Evaluation(evaluation)["Statistics"] as JArray ?? new JArray();
        }

        private JArray Operations(int evaluation, int statistic)
        {
            return Statistics(evaluation)[statistic]["Operations"] as JArray ?? new JArray();
        }

        private static JObject Bind(JObject values, JObject target)
        {
            foreach (JProperty property in values?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                target[property.Name] = property.Value.DeepClone();
            }
            return target;
        }
    }
}
