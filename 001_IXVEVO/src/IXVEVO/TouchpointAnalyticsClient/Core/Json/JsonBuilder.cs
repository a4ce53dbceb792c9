/*
 * Wraps a ProviderRunner that runs the providers supplied by an IProviderLoader and returns the
 * files they produce. The constructor builds the runner and hands it this object as its unit
 * transformer. It then applies an optional thread cap in test mode and an optional history file
 * size from the configuration file. GetFilesForProviders asks SystemManager for the core status
 * and calls the application exit path when that returns false, then runs the providers. ResetState
 * compares the deployers value in client properties with the installer's value; when they differ
 * it deletes the system provider's state file and stores the new value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Json
{
    internal class JsonBuilder : IUnitTransformer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonBuilder));
        
        /// <summary>
        /// Created once in the constructor and reused by every GetFilesForProviders call, so the
        /// concurrency and history size settings applied here hold for all runs.
        /// </summary>
        private ProviderRunner _providerRunner;


        public JsonBuilder(IProviderLoader providerLoader)
        {
            if (providerLoader == null)
            {
                throw new ArgumentNullException("parameter providerLoader can't be null");
            }
            
            // Create and configure our provider runner
            
            _providerRunner = new ProviderRunner(providerLoader)
            {
                UnitTransformer = this
            };
            
            // The concurrency cap comes from TestingProperties only while test mode is on;
            // otherwise the runner keeps its own setting.
            if (TestingProperties.Instance.TestMode)
            {
                if (TestingProperties.Instance.MaxConcurrentThreads.HasValue)
                {
                    if (TestingProperties.Instance.MaxConcurrentThreads.HasValue)
                    {
                        _providerRunner.MaxConcurrentProviders = TestingProperties.Instance.MaxConcurrentThreads.Value;
                    }
                }
            }

            // Check if defined a Max history file size, if not use default value considering history file in MB
            int maxHistoryFileSize = 0;
            float? maxHistoryFileSizeMBValue = TaConfigurationFile.Instance
	            .ReadFloat("general.maxHistoryFileSizeMB");
            // The setting is in megabytes and is turned into bytes, e.g. 1.5 becomes floor(1.5 *
            // 1024 * 1024) = 1572864.
            if (maxHistoryFileSizeMBValue.HasValue)
            {
	            // Values at or above 2048 MB do not fit an int and are capped at its largest value.
	            maxHistoryFileSize = (int) Math.Min(Math.Floor(maxHistoryFileSizeMBValue.Value * 1024 * 1024), int.MaxValue);
            }

            // A missing, zero or negative setting leaves the value at 0 or below, e.g. -2 gives
            // -2097152, so MaxHistoryFileSize is not assigned and the runner keeps its own value.
            if (maxHistoryFileSize > 0)
            {
                _providerRunner.MaxHistoryFileSize = maxHistoryFileSize;
            }
        }

        internal List<FileInfo> GetFilesForProviders()
        {
            // We cant proceed if TA Core is not running
            if (!SystemManager.Instance.NotifyCoreStatus())
            {
                LOG.InfoFormat("System is shutting down not running providers and exiting application. ");
                // Hence we cant proceed with the current session, so perform application exit.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS);
            }

            return _providerRunner.Run();
        }

        private void ResetState()
        {
            try
            {
                string clientDeployers = Objects.TouchpointAnalyticsClientProperties.Deployers;
                string packageDeployers = TaInstallerUtils.Deployers;

                LOG.Debug("Deployers: Old -> " + clientDeployers + " | New -> " + packageDeployers);
                // This is an ordinal string comparison, so a null old value against a non-null new
                // value counts as a change and triggers the reset.
                if (clientDeployers != packageDeployers)
                {
                    LOG.Info("Resetting state...");

                    // Reset system state
                    string systemProviderStateFilePath = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder,
                        "IXVEVO.TouchpointAnalyticsClient.Providers.System.SystemProvider.dat");
                    if (File.Exists(systemProviderStateFilePath))
                    {
                        LOG.Info("Resetting system state...");
                        File.Delete(systemProviderStateFilePath);
                        LOG.Info("Reset!");
                    }

                    // Update deployers
                    BaseTouchpointAnalyticsClientPropertiesIni.Deployers = packageDeployers;
                }
                else
                {
                    LOG.Info("Not resetting state.");
                }
            }
            catch (Exception e)
            {
                // Any failure is only logged, including one while deleting the state file. Because
                // the deployers value is written after the delete, a failed delete leaves the old
                // value in place, so the comparison differs again on the next call.
                LOG.Error("Exception while resetting state", e);
            }
        }

        /// <summary>
        /// Default transform method where it use internally to trasnform units
        /// </summary>
        /// <param name="unit">Input unit</param>
        public void Transform(Unit unit)
        {
            // Don't do anything
        }
    }
}
