using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Marks a numeric property of a monitor's data class as aggregated: <see cref="Operation"/> over the
    /// property's values of a group of samples, sent as <see cref="AttributeId"/>. A property may carry
    /// several of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class StatisticsAttribute : System.Attribute
    {
        public StatisticsAttribute(StatisticOperation operation, string attributeId)
        {
            Operation = operation;
            AttributeId = attributeId;
        }

        public StatisticOperation Operation { get; }

        public string AttributeId { get; }

        /// <summary>
        /// The result of the operation over <paramref name="values"/>; null when there are none.
        /// </summary>
        public double? Compute(IList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }
            switch (Operation)
            {
                case StatisticOperation.Maximum:
                    return values.Max();
                case StatisticOperation.Minimum:
                    return values.Min();
                case StatisticOperation.Sum:
                    return values.Sum();
                default:
                    return values.Average();
            }
        }
    }
}
