using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.DataClassModels
{
    /// <summary>
    /// One run of a provider: which data class, when, why, and the table its records went to.
    /// </summary>
    [SQLiteDataTable("DataClassExecution")]
    public class DataClassExecution : IAbsDataModel
    {
        public string DataClassKey { get; set; }

        public string Name { get; set; }

        public DateTime ExecutionTime { get; set; }

        public string ExecutionReason { get; set; }

        public string TableName { get; set; }
    }
}
