/*
 * Starts watching one fixed folder for catalog updates at service start-up. A named watcher
 * channel is created and handed to a directory watcher, and change handling is left to that
 * utility.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.FileWatcher;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using IXVEVO.TouchpointAnalyticsClient.Service.AWSUploadFailureManagement;
using IXVEVO.TouchpointAnalyticsClient.Service.RealTime;
using IXVEVO.TouchpointAnalyticsClient.Service.RecommendationEngine;
using IXVEVO.TouchpointAnalyticsClient.Service.Utilities;
using IXVEVO.TouchpointAnalyticsClient.Service.HealthCheck;
using IXVEVO.TouchpointAnalyticsClient.Offline;
using IXVEVO.TouchpointAnalyticsClient.Offline.Concurrency;
using IXVEVO.TouchpointAnalyticsClient.Coupon;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
	public static class InitializeWatchers
	{
		public static void StartWatchingFiles()
		{
			// ------- Adding watcher for catalog updates folder --------
			FileWatcherChannel awsConfigUpdateChannel = new FileWatcherChannel { FileWatcherName = "Pluggable Framework Channel" };
			// The folder path is hard-coded, so the watched location changes only by editing this
			// line.
			DirectoryWatcherUtility catalogUpdateWatcher = new DirectoryWatcherUtility(awsConfigUpdateChannel, "C:\\ProgramData\\IXVEVO\\ExternalApps\\CatalogUpdates");
			catalogUpdateWatcher.StartWatching();
		}
	}

}
