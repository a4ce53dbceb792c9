using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation
{
    /// <summary>
    /// Aggregates the samples of a finished window for the monitors of a group: the frozen samples of each
    /// monitor are grouped and their statistics computed (see Commons.Statistic) when there are at least
    /// <c>samplePointsMin</c> of them; the result is saved as an aggregation file, and the aggregation files
    /// are handed to the transfer.
    /// </summary>
    public class GroupAggregator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GroupAggregator));

        private readonly int _samplePointsMin;
        private readonly string[] _monitorNames;
        private TransferHandler _transferHandler;

        public GroupAggregator(int samplePointsMin, string[] monitorNames)
        {
            _samplePointsMin = samplePointsMin;
            _monitorNames = monitorNames ?? new string[0];
        }

        public void SetupTransfer(int transferData, TransferType transferType)
        {
            _transferHandler = new TransferHandler(transferData, transferType);
        }

        /// <summary>
        /// Aggregates the window that starts at <paramref name="startTime"/> ("yyyyMMddTHHmmss"); the window's
        /// StartTime/EndTime are in <paramref name="value"/>.
        /// </summary>
        public void Process(MonitorGroup monitorGroup, string startTime, object value, int aggType, bool uploadAllAggregated)
        {
            foreach (string monitorName in _monitorNames)
            {
                try
                {
                    Aggregate(monitorName, startTime);
                }
                catch (Exception ex)
                {
                    LOG.Error($"Unable to aggregate the samples of monitor [{monitorName}]. Reason: {ex.Message}");
                }

                _transferHandler?.SendAggregatedContent(monitorName, monitorGroup, uploadAllAggregated, aggType);
            }
        }

        private void Aggregate(string monitorName, string startTime)
        {
            PacketPersistor persistor = PersistorFactory.GetPacketPersistorForMonitor(monitorName);
            object[] packets = persistor.GetContentForProcessing();
            if (packets.Length < _samplePointsMin || packets.Length == 0)
            {
                LOG.Info($"[{packets.Length}] sample point(s) for monitor [{monitorName}], at least [{_samplePointsMin}] needed. Nothing aggregated.");
                persistor.Rollback();
                return;
            }

            var monitor = MonitorKeeper.Instance[monitorName];
            List<JObject> samples = packets.OfType<JObject>()
                .SelectMany(packet => packet["Sample"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                .ToList();

            monitor.Timestamp = startTime;
            monitor.Evaluations = CreateStatisticGroup(monitor.MonitorGpType.DataClassType).Evaluate(samples, monitor.DataClassKey, startTime);
            LOG.Info($"[{packets.Length}] sample point(s) of monitor [{monitorName}] aggregated into [{monitor.Evaluations.Count}] evaluation(s).");

            if (MonitorKeeper.Instance.Save(monitorName))
            {
                persistor.CommitProcessing();
            }
            else
            {
                persistor.Rollback();
            }
        }

        /// <summary>
        /// The properties of the data class marked with [JsonProperty] take part: with Statistics attributes
        /// they are aggregated, the one marked SampleCount gets the number of samples, the others are keys.
        /// </summary>
        private static StatisticGroup CreateStatisticGroup(Type dataClassType)
        {
            StatisticCreator creator = new StatisticCreator();
            foreach (PropertyInfo property in dataClassType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                JsonPropertyAttribute jsonProperty = property.GetCustomAttribute<JsonPropertyAttribute>(true);
                if (jsonProperty == null)
                {
                    continue;
                }
                creator.AddProperty(jsonProperty.PropertyName ?? property.Name, property,
                    property.GetCustomAttributes<StatisticsAttribute>(true).ToArray(),
                    property.IsDefined(typeof(SampleCountAttribute), true));
            }
            return creator.StatisticGroup;
        }
    }
}
