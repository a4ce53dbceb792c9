/*
 * Turns the database providers listed in the enrollment config into deferred tasks and splits them
 * into critical and non-critical lists by each provider's Critical flag. The shared caching object
 * is loaded in the constructor. CreateTasks then registers the configured providers with it and
 * asks it, per provider key, whether each may run. When a task's delegate runs, it executes the
 * provider into the output directory and reports success only if a data file now exists.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment
{
    internal class OnEnrollmentDBProviderTaskHelper : IOnEnrollmentProviderTask
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentDBProviderTaskHelper));
        private readonly AbsOnEnrollmentCaching _caching;

        public OnEnrollmentDBProviderTaskHelper(AbsOnEnrollmentCaching caching)
        {
            _caching = caching;
            // Loading here means the cache is ready before CreateTasks queries it with
            // CanRunProvider.
            _caching.LoadOrRefresh();
        }

        public AbsOnEnrollmentCaching Caching => _caching;

        public void CreateTasks(OnEnrollmentConfig config, DirectoryInfo outputDataDir, ref List<CustomTask<OnEnrollmentCachingModel>> criticalTasks, ref List<CustomTask<OnEnrollmentCachingModel>> nonCriticalTasks)
        {
            // initialize tasks
            nonCriticalTasks = nonCriticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();
            // Because these are ref parameters, a null argument is replaced by a new list that the
            // caller receives, while existing lists are appended to rather than cleared.
            criticalTasks = criticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();

            try
            {
                // in case of no providers is qualified to run.
                var dataClassesInfo = config.DBProviders?.DataClassesInfo?.ToList() ?? new List<DataclassConfig>();

                // A missing DBProviders or DataClassesInfo gives an empty list and returns here,
                // which keeps the unguarded dereference on the next line from meeting null.
                if (dataClassesInfo?.Count <= 0) return;

                _caching.AppendNewProvider(config.DBProviders.DataClassesInfo);

                // A null directory skips creation and is passed to the executor as is.
                if (!(outputDataDir?.Exists ?? false)) outputDataDir?.Create();

                // get the provider's data
                OnEnrollmentCachingModel InvokeProviderMethod(DataclassConfig item)
                {
                    DBProviderExecuter.Instance.ExecuteProviders(item, config.ChannelType, outputDataDir, LOG,
                        out var outputDataFile);

                    // FileInfo caches its state, so without Refresh, Exists could miss a file the
                    // executor has just written.
                    outputDataFile?.Refresh();

                    var result = new OnEnrollmentCachingModel
                    {
                        Status = outputDataFile?.Exists ?? false,
                        Critical = item.Critical
                    };
                    // The file reference is kept only on success, so a failed result never points
                    // at a file.
                    result.DataFile = result.Status ? outputDataFile : null;
                    return result;
                }

                foreach (var item in dataClassesInfo ?? Enumerable.Empty<DataclassConfig>())
                {
                    if (item == null) continue;
                    // Providers the cache refuses are left out of both lists.
                    if (!_caching.CanRunProvider(item.DataClassKey)) continue;

                    var task = new CustomTask<OnEnrollmentCachingModel>(() => InvokeProviderMethod(item),
                        "Database-Provider", item.DataClassKey, _caching, true);

                    if (item.Critical)
                    {
                        criticalTasks.Add(task);
                    }
                    else
                    {
                        nonCriticalTasks.Add(task);
                    }
                }
            }
            catch (Exception ex)
            {
                // A null config also ends here, and tasks added before the failure stay in the
                // lists.
                LOG.Error($"Error in CreateTasks method: {ex.Message}");
            }
        }
    }
}
