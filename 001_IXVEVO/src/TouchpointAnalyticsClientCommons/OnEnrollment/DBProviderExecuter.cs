using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// Collects one data class from the local database after enrollment: the rows of its table (without the
    /// table's bookkeeping columns), in a data file to upload.
    /// </summary>
    public sealed class DBProviderExecuter
    {
        private static readonly Lazy<DBProviderExecuter> _instance = new Lazy<DBProviderExecuter>(() => new DBProviderExecuter());

        private DBProviderExecuter()
        {
        }

        public static DBProviderExecuter Instance => _instance.Value;

        /// <summary>
        /// True when the data class's rows were written to <paramref name="outputDataFile"/> in <paramref name="outputDir"/>;
        /// false (and a null file) when it has no table or no rows.
        /// </summary>
        public bool ExecuteProviders(DataclassConfig item, DataUploadChannelType channelType, DirectoryInfo outputDir, ILog log, out FileInfo outputDataFile)
        {
            outputDataFile = null;
            try
            {
                if (!DataTablesRetentionConfigManager.Instance.TryGetTableName(item.DataClassKey, out string tableName))
                {
                    log?.Warn($"No database table for '{item.DataClassKey}'");
                    return false;
                }
                var rows = new SQLiteDataTable(tableName).GetEvents();
                foreach (JObject row in rows)
                {
                    row.Remove(SQLiteDataTable.EventIdColumn);
                    row.Remove(SQLiteDataTable.EventStoreDateColumn);
                    row.Remove(SQLiteDataTable.EventUpdateDateColumn);
                }
                log?.Info($"'{item.DataClassKey}' has {rows.Count} row(s) in '{tableName}'");
                outputDataFile = OnEnrollmentDataFile.Write(outputDir, item.DataClassKey, rows);
                return outputDataFile != null;
            }
            catch (Exception ex)
            {
                log?.Warn($"Error while reading '{item?.DataClassKey}' from the database :: {ex.Message}");
                return false;
            }
        }
    }
}
