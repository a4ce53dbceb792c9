/*
 * Builds a StatisticGroup from reflected properties, registering each one either as a plain key or
 * as a StatisticElement holding its statistics attributes.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Statistic
{
    public class StatisticCreator
    {
        private readonly StatisticGroup _statisticGroup = new StatisticGroup();
        public void AddProperty(PropertyInfo prop, StatisticsAttribute[] operation)
        {
            // Uses the property's own name and never marks it as the sample-count key.
            AddProperty(prop.Name, prop, operation, false);
        }

        public void AddProperty(string serializableName, PropertyInfo prop, StatisticsAttribute[] operation, bool isSampleCountProperty = false)
        {
            // A property without attributes is kept by name only, optionally flagged as the sample
            // count; with attributes, the PropertyInfo and the attribute array form a
            // StatisticElement, and the name and flag go unused.
            if (operation.Length == 0)
            {
                _statisticGroup.AddKey(serializableName, isSampleCountProperty);
                return;
            }

            var statisticElement = new StatisticElement(prop, operation);
            _statisticGroup.AddStatistic(statisticElement);
        }

        public StatisticGroup StatisticGroup => _statisticGroup;
    }
}
