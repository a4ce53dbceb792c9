using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig
{
    /// <summary>
    /// Gives a Kinesis configuration the partition key its next records are put with.
    /// </summary>
    public static class PartitionKeyHelper
    {
        /// <summary>
        /// Sets the first non-empty key the suppliers give, tried in order (a supplier that throws is
        /// skipped); when none gives one, the configuration keeps its own key and false is returned.
        /// </summary>
        public static bool SetPartitionKey(AbsAwsKinesisCloudConfig config, List<Func<string>> keySuppliers, ILog log)
        {
            if (config == null) return false;
            foreach (Func<string> supplier in keySuppliers ?? new List<Func<string>>())
            {
                string key = null;
                try
                {
                    key = supplier?.Invoke();
                }
                catch (Exception ex)
                {
                    log?.Debug($"Partition key supplier failed :: {ex.Message}");
                }
                if (!string.IsNullOrWhiteSpace(key))
                {
                    config.PartitionKey = key;
                    return true;
                }
            }
            log?.Debug($"No partition key given, keeping '{config.PartitionKey}'");
            return false;
        }
    }
}
