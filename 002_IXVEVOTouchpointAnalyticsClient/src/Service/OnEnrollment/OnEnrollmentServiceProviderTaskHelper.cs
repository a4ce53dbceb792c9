/*
 * Builds deferred tasks for the service providers in the enrollment config and sorts them into
 * critical and non-critical lists. The flow matches the database helper: the cache loads at
 * construction, learns of the configured providers, then gates each provider key. Success is
 * decided differently here: it depends on the provider's ShouldUpload flag and on the executor's
 * return value.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnEnrollment
{
    public class OnEnrollmentServiceProviderTaskHelper : IOnEnrollmentProviderTask
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentServiceProviderTaskHelper));
        private readonly AbsOnEnrollmentCaching _caching;

        public OnEnrollmentServiceProviderTaskHelper(AbsOnEnrollmentCaching caching)
        {
            _caching = caching;
            // The cache is loaded here, before any CanRunProvider call made by CreateTasks.
            _caching.LoadOrRefresh();
        }

        public AbsOnEnrollmentCaching Caching => _caching;

        public void CreateTasks(OnEnrollmentConfig config, DirectoryInfo outputDataDir, ref List<CustomTask<OnEnrollmentCachingModel>> criticalTasks, ref List<CustomTask<OnEnrollmentCachingModel>> nonCriticalTasks)
        {
            // initialize tasks
            nonCriticalTasks = nonCriticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();
            // Because these are ref parameters, a null list is replaced with a new one that the
            // caller sees, and non-null lists are appended to.
            criticalTasks = criticalTasks ?? new List<CustomTask<OnEnrollmentCachingModel>>();

            try
            {
                // in case of no providers is qualified to run.
                var dataClassesInfo = config.ServiceProviders?.DataClassesInfo?.ToList() ?? new List<DataclassConfig>();

                // An absent ServiceProviders or DataClassesInfo returns here, before the unguarded
                // access below.
                if (dataClassesInfo?.Count <= 0) return;

                _caching.AppendNewProvider(config.ServiceProviders.DataClassesInfo);

                if (!(outputDataDir?.Exists ?? false)) outputDataDir?.Create();

                // get the provider's data
                OnEnrollmentCachingModel InvokeProviderMethod(DataclassConfig item)
                {
                    // The returned value decides success only for providers that do not upload,
                    // and it is ignored otherwise.
                    var collected = ServiceProviderExecuter.Instance.ExecuteProviders(item, config.ChannelType, outputDataDir, LOG,
                        out var outputDataFile);

                    // Refresh makes Exists reflect the file as it is after execution rather than
                    // the FileInfo's cached state.
                    outputDataFile?.Refresh();

                    // For example, with ShouldUpload false and collected true, Status is true even
                    // when no file was written. With ShouldUpload true, only an existing file
                    // counts.
                    var result = new OnEnrollmentCachingModel
                    {
                        Status = item.ShouldUpload ? (outputDataFile?.Exists ?? false) : collected,
                        Critical = item.Critical
                    };
                    // With a non-upload success, DataFile is whatever the executor returned, which
                    // may be null or a file that does not exist.
                    result.DataFile = result.Status ? outputDataFile : null;
                    return result;
                }


                foreach (var item in dataClassesInfo ?? Enumerable.Empty<DataclassConfig>())
                {
                    if (item == null) continue;
                    if (!_caching.CanRunProvider(item.DataClassKey)) continue;

                    // The foreach variable is fresh on each iteration, so each lambda invokes its
                    // own provider item.
                    var task = new CustomTask<OnEnrollmentCachingModel>(() => InvokeProviderMethod(item), "Service-Provider", item.DataClassKey, _caching, true);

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
                // Only the exception message is logged, and the lists keep whatever tasks were
                // added before the failure.
                LOG.Error($"Error in CreateTasks method: {ex.Message}");
            }
        }
    }
}
