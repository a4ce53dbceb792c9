using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// Group of monitors that belong to the same type.
    /// </summary>
    public class MonitorGroup : MonitorDataClass
    {
        /// <summary>
        /// Gets the class version name, used for serializing/deserializing objects
        /// </summary>
        public override String ClassVersion
        {
            // Returned as-is for serialization; changing it changes which stored data is treated
            // as this version.
            get { return "1.0"; }
        }

        /// <summary>
        /// Gets the class identifier
        /// </summary>
        public override String ClassID
        {
            get { return "7.45"; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MonitorGroup() : base()
        {
            // A new UUID is made for each instance, and the property is get-only, so a
            // deserialized group may not keep its stored value.
            UUID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Gets the installed monitor uuid
        /// </summary>
        public string UUID { get; }

        /// <summary>
        /// Description of the monitor group.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the monitor group version.
        /// </summary>
        public string GroupVersion { get; set; }

        /// <summary>
        /// Gets or sets the sample period.
        /// Sample periodicity in seconds.
        /// </summary>
        public int SamplePeriod { get; set; }

        /// <summary>
        /// Gets or sets the aggregation period.
        /// Aggregation periodicity in seconds.
        /// </summary>
        public int AggregationPeriod { get; set; }

        /// <summary>
        /// Gets or sets the sample points min.
        /// Minimum number of sample points to do aggregates.
        /// </summary>
        public int SamplePointsMin { get; set; }

        /// <summary>
        /// Gets or sets the transfer data.
        /// Flag indicating whether or not the sample data should be transfered.
        /// </summary>
        public int TransferData { get; set; }

        /// <summary>
        /// Gets or sets the transfer type.
        /// Configures the way how the to process the sample data to set the transfer data.
        /// </summary>
        public TransferType TransferType { get; set; }

        /// <summary>
        /// Gets or sets the aggregation type.
        /// Configures the way how to process the sample data before set the transfer data.
        /// </summary>
        public AggregationType AggregationType { get; set; }

        /// <summary>
        /// Monitors to be run by the client
        /// </summary>
        public String[] Monitors { get; set; }
    }
}
