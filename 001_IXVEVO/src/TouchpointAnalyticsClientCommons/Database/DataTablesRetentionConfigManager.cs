using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// The local database's tables by data class, from the "dataTablesRetention" list of the configuration
    /// (<c>{"dataClassKey": ..., "tableName": ...}</c>).
    /// </summary>
    public sealed class DataTablesRetentionConfigManager
    {
        private const string ConfigTag = "dataTablesRetention";
        private static readonly Lazy<DataTablesRetentionConfigManager> _instance =
            new Lazy<DataTablesRetentionConfigManager>(() => new DataTablesRetentionConfigManager());

        private DataTablesRetentionConfigManager()
        {
        }

        public static DataTablesRetentionConfigManager Instance => _instance.Value;

        /// <summary>
        /// The table of the data class (its key compared ignoring case); false with null when it has none.
        /// </summary>
        public bool TryGetTableName(string dataClassKey, out string tableName)
        {
            tableName = Tables().FirstOrDefault(t => string.Equals(t?.DataClassKey, dataClassKey, StringComparison.OrdinalIgnoreCase))?.TableName;
            return !string.IsNullOrWhiteSpace(tableName);
        }

        /// <summary>
        /// The data class whose table is <paramref name="tableName"/> (compared ignoring case); false, leaving
        /// <paramref name="dataClassKey"/> as it is, when no data class has that table.
        /// </summary>
        public bool TryGetDataClassKey(string tableName, ref string dataClassKey)
        {
            string key = Tables().FirstOrDefault(t => string.Equals(t?.TableName, tableName, StringComparison.OrdinalIgnoreCase))?.DataClassKey;
            if (string.IsNullOrWhiteSpace(key)) return false;
            dataClassKey = key;
            return true;
        }

        private static IEnumerable<DataTableConfig> Tables()
        {
            return TaConfigurationFile.Instance.ReadList<DataTableConfig>(ConfigTag) ?? new List<DataTableConfig>();
        }

        private class DataTableConfig
        {
            [JsonProperty("dataClassKey")]
            public string DataClassKey { get; set; }

            [JsonProperty("tableName")]
            public string TableName { get; set; }
        }
    }
}
