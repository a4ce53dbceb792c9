using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.DataClassModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// Collects one data class of a service provider (a provider with a service module) after enrollment: all
    /// its current records, saved in its database table and in a data file to upload as the data class's
    /// configuration asks, and its run noted in the database.
    /// </summary>
    public sealed class ServiceProviderExecuter
    {
        private static readonly Lazy<ServiceProviderExecuter> _instance = new Lazy<ServiceProviderExecuter>(() => new ServiceProviderExecuter());
        private static readonly string[] PropertiesToSkip = { SQLiteDataTable.EventIdColumn, SQLiteDataTable.EventStoreDateColumn, SQLiteDataTable.EventUpdateDateColumn };

        private ServiceProviderExecuter()
        {
        }

        public static ServiceProviderExecuter Instance => _instance.Value;

        /// <summary>
        /// True when the provider of the data class was found and collected; <paramref name="outputDataFile"/> is
        /// its data file in <paramref name="outputDir"/> when it is to be uploaded and has records, else null.
        /// </summary>
        public bool ExecuteProviders(DataclassConfig item, DataUploadChannelType channelType, DirectoryInfo outputDir, ILog log, out FileInfo outputDataFile)
        {
            outputDataFile = null;
            try
            {
                var parser = new OnEnrollmentProviderLoaderParser(OnEnrollmentConfig.GetConfig(),
                    new Dictionary<string, string> { { "--dataClasses", item.DataClassKey }, { "--directory", outputDir?.FullName } });
                Provider provider = new OnEnrollmentProviderLoader(parser, parser.GetRunnableDllNamesWithIdFiltering())
                    .LoadProviders()?.FirstOrDefault(p => p.ServiceModule != null);
                if (provider == null)
                {
                    log?.Warn($"No service provider found for '{item.DataClassKey}'");
                    return false;
                }

                var collector = new OnRequestDataClassCollector();
                provider.CollectNewDataClasses(new ProviderStateFile(provider.FindStateFileForProvider(), false), collector);
                var records = (collector[item.DataClassKey] ?? Enumerable.Empty<DataClass>()).ToList();
                log?.Info($"'{item.DataClassKey}' collected {records.Count} record(s) from '{provider.Name}'");

                DataTablesRetentionConfigManager.Instance.TryGetTableName(item.DataClassKey, out string tableName);
                if (item.SaveToSqlite && records.Count > 0 && !string.IsNullOrWhiteSpace(tableName))
                {
                    new SQLiteDataTable(tableName).AddEvents(records.ConvertListToJObject());
                }
                if (item.ShouldUpload)
                {
                    outputDataFile = OnEnrollmentDataFile.Write(outputDir, item.DataClassKey,
                        records.Select(record => DataClassUtils.GetJsonRepresentationFromDataClass(record, channelType, PropertiesToSkip)));
                }
                if (item.SaveExecutionDetails)
                {
                    typeof(DataClassExecution).GetSqliteDataTableAttribute()?.AddEvents(new DataClassExecution
                    {
                        DataClassKey = item.DataClassKey,
                        Name = provider.Name,
                        ExecutionTime = DateTime.Now,
                        ExecutionReason = "OnEnroll",
                        TableName = tableName
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                log?.Warn($"Error while collecting '{item?.DataClassKey}' :: {ex.Message}");
                return false;
            }
        }
    }
}
