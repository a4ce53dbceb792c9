/*
 * Loads monitor groups from configuration, builds one cancellable provider task per monitor, and
 * starts, restarts or stops those tasks when the provider-configuration publisher notifies it.
 * Load comes first: it hooks power-state events, arms an hourly retry-transfer timer, prunes the
 * monitor data folder and fills lstMonitorGroups. Start then creates, without starting, a task for
 * each monitor listed in a group, and Notified starts it. Each task loops, sampling and saving
 * packets at sample boundaries and handing batches to a background aggregator at aggregation
 * boundaries. Tasks are shared through _taskKeyValues, and Stop cancels them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Serialization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System.Timers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.PeriodicMonitorGp.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Extension.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using Monitor = IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring.Monitor;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// Setups and runs monitors found.
    /// </summary>
    public sealed class MonitorsOrchestrator : ISubscriber<ProviderConfigResolverPublisher>, IServiceMonitorOrchestrator
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorsOrchestrator));

        /// <summary>
        /// Monitor Groups.
        /// </summary>
        private readonly List<MonitorGroup> lstMonitorGroups;

        /// <summary>
        /// Maps a monitor's DataClassKey to its lazily built provider task. Start adds entries,
        /// Notified stores refreshed tasks back, and the provider's UpdateProviderTaskRunningStatus
        /// receives the dictionary by ref; a field passed by ref outside a constructor cannot be
        /// readonly. Being a ConcurrentDictionary, it lets Notified enumerate it while assigning
        /// entries.
        /// </summary>
        private ConcurrentDictionary<string, LazyFunc<PeriodicMonitorGpProviderTask>> _taskKeyValues = new ConcurrentDictionary<string, LazyFunc<PeriodicMonitorGpProviderTask>>();
        /// <summary>
        /// Per-flow flag read by UpdateTimeSpan. Because it is AsyncLocal, a value set inside one
        /// monitor task's loop flows to that task's later continuations but not to other monitor
        /// tasks. It starts false, so schedules are clock-aligned until
        /// AddDelayForAlignedAggregationType sees NotAligned.
        /// </summary>
        private readonly AsyncLocal<bool> isNotAligned = new AsyncLocal<bool>();
        /// <summary>
        /// Sample threshold
        /// </summary>
        private const int samplePointThreshold = 1;
        /// <summary>
        /// Interval in milliseconds for System.Timers.Timer: 60 × 60 × 1000 = 3,600,000.
        /// </summary>
        private const int retryMonitorFolderTimer = (60 * 60 * 1000); // 1 hr
        /// <summary>
        /// Created by TransferRetryMonitorFolderFile during Load and disposed in Stop; it is the
        /// periodic driver of the retry-folder transfer here.
        /// </summary>
        private System.Timers.Timer retryFolderScanTimer;

        /// <summary>
        /// Shared between the power-event handler, which sets IsDeviceInSuspendedState, and every
        /// monitor loop, which asks it before each sample whether collection is allowed.
        /// </summary>
        private readonly DeviceInformationHelper deviceInfoHelper;

        /// <summary>
        /// Check that <see cref="lstMonitorGroups"/> is not NULL and atleast contain one element.
        /// </summary>
        private bool CanRunMonitor
        {
            get
            {
                try
                {
                    if (lstMonitorGroups == null)
                        return false;

                    // An empty list means Load either found no groups or found no running
                    // monitors, because it only adds groups when both exist; Start then does
                    // nothing and returns false.
                    if (lstMonitorGroups.Count == 0)
                    {
                        LOG.Info("No monitor groups were found. System will not process any monitor.");
                        return false;
                    }

                    return true;
                }
                catch (Exception)
                {
                    // Any exception while reading the list counts as "cannot run" instead of
                    // reaching Start.
                    return false;
                }
            }
        }

        public string Name
        {
            get
            {
                // The simple type name, without namespace.
                return typeof(MonitorsOrchestrator).Name;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitorsOrchestrator"/> class.
        /// </summary>
        public MonitorsOrchestrator()
        {
            // Both fields are set here and never reassigned; lstMonitorGroups starts empty and is
            // only filled by Load.
            deviceInfoHelper = new DeviceInformationHelper();
            this.lstMonitorGroups = new List<MonitorGroup>();
        }

        /// <summary>
        /// To Transfer Monitor folder retry files 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MonitorRetryFolderWatcher(Object sender, ElapsedEventArgs e)
        {
            // The Elapsed handler returns at once and the transfer runs on the thread pool; the
            // returned task is not awaited, so the timer keeps its hourly cadence however long a
            // transfer takes.
            Task.Run(() =>
            {
                PersistorFactory.TransferRetryMonitorFolderFile();
            });
        }

        /// <summary>
        /// Clean ProgramData Monitor folder
        /// </summary>
        /// <param name="deleteAll"></param>
        /// <param name="lstMonitorGroup"></param>
        private void CleanMonitorFolder(bool deleteAll, List<MonitorGroup> lstMonitorGroup = null)
        {
            // With deleteAll the whole monitor data folder is removed; Load chooses this when no
            // group list could be read. Otherwise only what the configured groups no longer need
            // is removed.
            try
            {
                string monitorFolderPath = TouchpointAnalyticsClientConstants.MONITOR_DATA_FOLDER;

                if (Directory.Exists(monitorFolderPath))
                {
                    if (deleteAll)
                    {
                        if (IOHandler.DeleteFolder(monitorFolderPath))
                            LOG.Info($"Start Deleting MonitorFolder at path '{monitorFolderPath}'");
                        else
                            LOG.Warn($"Unable to Deleting MonitorFolder at path '{monitorFolderPath}'");
                    }
                    else
                    {
                        // Collects every monitor name from every group; a null group list or a
                        // group with null Monitors contributes nothing.
                        List<string> lstMonitor = new List<string>();
                        foreach (MonitorGroup monitorGroup in lstMonitorGroup ?? Enumerable.Empty<MonitorGroup>())
                        {
                            if (monitorGroup.Monitors != null)
                                lstMonitor.AddRange(monitorGroup.Monitors.ToList());
                        }

                        // Each direct subfolder is either one of the two per-monitor containers,
                        // which are pruned, or anything else, which is deleted whole.
                        foreach (string directory in Directory.GetDirectories(monitorFolderPath) ?? Enumerable.Empty<string>())
                        {
                            if (TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER.Contains(directory) || TouchpointAnalyticsClientConstants.SAMPLE_TESTING_FOLDER.Contains(directory))
                            {
                                DirectoryInfo di = new DirectoryInfo(directory);

                                if (di != null)
                                {
                                    // Inside a container, a subfolder survives only if its name
                                    // exactly matches a configured monitor name under default
                                    // string equality. For example, with 'SystemMonitor'
                                    // configured, a 'SystemMonitor' folder stays and an
                                    // 'OldMonitor' folder is deleted.
                                    foreach (var monitor in di.GetDirectories().Where(o => !lstMonitor.Contains(o.Name)).ToList())
                                    {
                                        string monitorPath = monitor.FullName;

                                        if (IOHandler.DeleteFolder(monitorPath))
                                            LOG.Info($"Start Deleting MonitorFolder at path '{monitorPath}'");
                                        else
                                            LOG.Warn($"Unable to Deleting MonitorFolder at path '{monitorPath}'");
                                    }
                                }
                                else
                                    LOG.Warn($"No DirectoryInfo found for path '{directory}'");
                            }
                            else
                            {
                                if (IOHandler.DeleteFolder(directory))
                                    LOG.Info($"Start Deleting MonitorFolder at path '{directory}'");
                                else
                                    LOG.Warn($"Unable to Deleting MonitorFolder at path '{directory}'");
                            }
                        }
                    }
                }
                else
                {
                    LOG.Warn($"Could not find a part of the path '{monitorFolderPath}'.");
                }
            }
            catch (Exception ex)
            {
                // An exception, for example from GetDirectories, ends the cleanup at that point.
                // Folders already deleted stay deleted, and Load carries on.
                LOG.Warn($"Unable to Deleting MonitorFolder Due to Exception : {ex} ");
            }
        }

        /// <summary>
        /// Create monitor history folder
        /// </summary>
        private void CreateMonitorHistoryFolder()
        {
            try
            {
                // Failures are logged and swallowed, so Load continues even when the
                // Monitor-History folder cannot be created.
                DirectoryInfo monitorHistoryFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
                if (!monitorHistoryFolder.Exists)
                {
                    IOHandler.CreateFolder(monitorHistoryFolder.FullName);
                    LOG.Info($"Monitor-History folder created successfully.");
                }
                else
                {
                    LOG.Info($"Monitor-History Folder exists.");
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while creating Monitor-History Folder.\nEx : {ex}");
            }
        }

        /// <summary>
        /// Clean Monitor-Sample folder
        /// </summary>
        /// <param name="monitorName"></param>
        private void CleanSamplesFolder(string monitorName)
        {
            // Each monitor has its own sample folder, named after it, under SAMPLE_PACKET_FOLDER.
            // Notified calls this before a task is started and after one is stopped; a missing
            // folder is a no-op.
            string monitorSampleFolder = Path.Combine(TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER, monitorName);

            if (Directory.Exists(monitorSampleFolder))
            {
                if (IOHandler.DeleteFolder(monitorSampleFolder))
                    LOG.Info($"Start Deleting Monitor-Sample Folder at path '{monitorSampleFolder}'");
                else
                    LOG.Warn($"Unable to Deleting Monitor-Sample at path '{monitorSampleFolder}'");
            }
        }

        /// <summary>
        /// Body of each provider task. It builds a fresh GroupAggregator for this single monitor
        /// from the group's SamplePointsMin and transfer settings, then runs the collection loop
        /// until it ends. A null group does nothing, and an exception from building the aggregator
        /// or from the loop is logged at Info level instead of failing the task.
        /// </summary>
        private async Task RunMonitorProviders(string monitorName, Monitor monitor, PacketPersistor persistor, MonitorGroup monitorGroup, CancellationTokenSource tokenSource)
        {
            if (monitorGroup != null)
            {
                try
                {
                    GroupAggregator groupAggregator = new GroupAggregator(monitorGroup.SamplePointsMin, new string[] { monitorName });
                    groupAggregator.SetupTransfer(monitorGroup.TransferData, monitorGroup.TransferType);
                    await StartMonitorsOrchestrator(monitorName, monitor, persistor, monitorGroup, groupAggregator, tokenSource);
                }
                catch (Exception ex)
                {
                    LOG.Info($"{monitorName} -> {ex}");
                }
            }
        }

        /// <summary>
        /// Collection loop for one monitor. It returns only after cancellation, an early exit or an
        /// exception, and its finally block reports NotRunning so that Notified can restart the
        /// task.
        /// </summary>
        private async Task StartMonitorsOrchestrator(string monitorName, Monitor monitor, PacketPersistor persistor, MonitorGroup monitorGroup, GroupAggregator aggregator, CancellationTokenSource tokenSource)
        {
            // Set only by an OperationCanceledException that is not a TaskCanceledException, and
            // consulted only on the SamplePeriod == 0 path.
            bool isCancelled = false;
            // AggregationPeriod is scaled by 60 and then passed on as minutes, so it is
            // effectively hours. A value of 1 gives a 60-minute grid, which matches the
            // AddHours(AggregationPeriod) end time built in InspectResults.
            int AggregatorTimeSpan = monitorGroup.AggregationPeriod * 60;
            // First aggregation boundary; on the aligned grid, a start at 10:17 with
            // AggregationPeriod 1 gives 11:00.
            DateTime aggUpdateTimeSpan = UpdateTimeSpan(AggregatorTimeSpan);
            DateTime sampleCollectTimeStamp = DateTime.Now;
            // Starting the sample schedule at now means the first loop pass, which runs after the
            // alignment wait, takes a sample immediately.
            DateTime sampleCollectionTimeSpan = sampleCollectTimeStamp;

            try
            {
                // If currently configured sample collection interval is defined then restart monitor to collect sample data.
                if (monitorGroup.SamplePeriod > 0)
                {
                    LOG.Info($"Monitor [{monitorName}] is using settings defined for [{monitorGroup.Description}] monitor group.");

                    // Records the group description on this monitor's keeper entry before any
                    // collection.
                    MonitorKeeper.Instance[monitorName].MonitorGroup = monitorGroup.Description;
                    LOG.Info($"Monitor [{monitorName}] will ran every [{monitorGroup.SamplePeriod}] minute(s)");

                    if (persistor == null)
                        persistor = PersistorFactory.GetPacketPersistorForMonitor(monitorName, true);

                    IEnumerable<object> processedInfo = null;

                    TaConfigurationFile TaConfig = TaConfigurationFile.Instance;

                    // A missing entry cancels the token source the caller passed in. providerTask
                    // is then null, so the loop is skipped, and the finally block still marks the
                    // provider NotRunning.
                    bool IsTaskStatusFound = _taskKeyValues.TryGetValue(monitor.DataClassKey, out LazyFunc<PeriodicMonitorGpProviderTask> providerTask);

                    if (!IsTaskStatusFound)
                    {
                        tokenSource.Cancel();
                    }

                    if (providerTask != null)
                    {
                        #region "update monitor status is running"
                        // Only SystemMonitor gets the optional initial wait, read in minutes from
                        // general.initialWaitPeriodForPerfCount; for example 2 gives 2 × 60 × 1000
                        // = 120,000 ms. The wait is outside the inner try, so cancelling it ends
                        // the method through the outer catch.
                        if (monitorName.Equals("SystemMonitor"))
                        {
                            int? dur = TaConfig.ReadInt("general.initialWaitPeriodForPerfCount");

                            if (dur.HasValue)
                            {
                                int mSec = ((dur ?? default(int)) * 60) * 1000;

                                LOG.Debug($"Initial wait period for monitor - {monitorName} is {dur} minutes. Waiting...");
                                await Task.Delay(mSec, providerTask.Value.TaskCancellationToken.Token);
                            }
                        }

                        // Marks this provider Running in the shared dictionary, which is passed by
                        // ref, and logs the message the provider builds.
                        monitor.Provider.UpdateProviderTaskRunningStatus(ref _taskKeyValues, ProviderExecutionStatus.Running, out StringBuilder msg);
                        LOG.Info($"{msg}");
                        #endregion

                        // Setup monitor
                        MonitorKeeper.Instance[monitor.Provider.Name].MonitorGpType.Setup();

                        // Blocks this thread until the next boundary of the aggregation type and
                        // sets isNotAligned for this flow. Because the wait uses Wait, a
                        // cancellation here surfaces as an AggregateException that the outer catch
                        // handles.
                        AddDelayForAlignedAggregationType(monitorGroup.AggregationType, tokenSource);
                        // The loop is driven by the stored task's own token source, the one that
                        // Stop and Notified cancel.
                        while (!providerTask.Value.TaskCancellationToken.Token.IsCancellationRequested)
                        {
                            #region "Data collection, upload and aggregation"
                            // One timestamp is taken per pass and compared against both schedules,
                            // so a single pass can both aggregate and sample.
                            sampleCollectTimeStamp = DateTime.Now;

                            try
                            {
                                // Aggregation boundary reached. The group is read again from
                                // configuration, so changes take effect without restarting the
                                // task.
                                if (sampleCollectTimeStamp.Ticks >= aggUpdateTimeSpan.Ticks)
                                {
                                    bool uploadAll = false;

                                    List<MonitorGroup> getMonitorGroups = TaConfig.ReadList<MonitorGroup>("monitorGroups");
                                    MonitorGroup getCurrentMonitorGroup = null;

                                    if (getMonitorGroups != null && getMonitorGroups.Count > 0)
                                    {
                                        // The first configured group listing this monitor wins.
                                        // uploadAll is true only when such a group exists and
                                        // HasGroupChanged finds a difference, so
                                        // getCurrentMonitorGroup is non-null whenever uploadAll is
                                        // true.
                                        getCurrentMonitorGroup = getMonitorGroups.Where(item => item.Monitors.Contains(monitorName)).FirstOrDefault();
                                        uploadAll = HasGroupChanged(monitorGroup, getCurrentMonitorGroup);
                                    }

                                    // The persistor is frozen for processing and its run counter
                                    // is reset before the batch gets a start time and goes to the
                                    // aggregator.
                                    persistor.FreezeForProcessing();
                                    persistor.RunInvokedCount = 0;

                                    string startTime = GetStartSampleCollectionTime(persistor);

                                    // Without a stored start time, the window is taken as one
                                    // aggregation period before the boundary; boundary 11:00 with
                                    // AggregatorTimeSpan 60 gives 10:00.
                                    if (string.IsNullOrEmpty(startTime))
                                    {
                                        startTime = TimeUtils.FormatDateTime(aggUpdateTimeSpan.Subtract(TimeSpan.FromMinutes(AggregatorTimeSpan)));
                                    }

                                    short aggregationType = Convert.ToInt16(monitorGroup.AggregationType);

                                    // InspectResults queues the aggregation on the thread pool and
                                    // returns, so sampling is not held up by it.
                                    if (monitorName.Equals("WindowsProcessMonitor"))
                                        InspectResults(monitorGroup, aggregator, startTime, aggregationType, monitorGroup.SamplePeriod, uploadAll);
                                    else
                                        InspectResults(monitorGroup, aggregator, startTime, aggregationType, null, uploadAll);

                                    #region "Update aggtimespan, sampletimespan and samplesCountMin for next round"
                                    if (uploadAll)
                                    {
                                        if (monitorGroup.AggregationType != getCurrentMonitorGroup.AggregationType)
                                        {
                                            // A new aggregation type blocks again until its first
                                            // boundary and updates isNotAligned for this task.
                                            AddDelayForAlignedAggregationType(getCurrentMonitorGroup.AggregationType, tokenSource);
                                        }

                                        if (monitorGroup.SamplePeriod != getCurrentMonitorGroup.SamplePeriod)
                                        {
                                            // Both values get the same future time, so the >=
                                            // sample check below is met in this same pass. A
                                            // sample is taken straight away, and the schedule is
                                            // then recomputed with the new period.
                                            sampleCollectTimeStamp = sampleCollectionTimeSpan = UpdateTimeSpan(getCurrentMonitorGroup.SamplePeriod);
                                        }

                                        if (monitorGroup.AggregationPeriod != getCurrentMonitorGroup.AggregationPeriod)
                                        {
                                            // Only the local span changes here; the next
                                            // aggregation boundary is computed from it just below.
                                            AggregatorTimeSpan = getCurrentMonitorGroup.AggregationPeriod * 60;
                                        }

                                        if (monitorGroup.TransferData != getCurrentMonitorGroup.TransferData)
                                        {
                                            // A change in TransferData replaces the aggregator
                                            // with one built from the new group; other changes
                                            // keep the existing aggregator.
                                            aggregator = new GroupAggregator(getCurrentMonitorGroup.SamplePointsMin, new string[] { monitorName });
                                            aggregator.SetupTransfer(getCurrentMonitorGroup.TransferData, getCurrentMonitorGroup.TransferType);
                                        }
                                        // From here on the loop uses the newly read group for
                                        // every setting, including the sample period and
                                        // aggregation type.
                                        monitorGroup = getCurrentMonitorGroup;
                                    }

                                    // The next aggregation boundary and a fresh window start are
                                    // both taken after any group switch above.
                                    aggUpdateTimeSpan = UpdateTimeSpan(AggregatorTimeSpan);
                                    SetStartSampleCollectionTime(persistor, monitorGroup.AggregationType);
                                    #endregion
                                }

                                // Sample boundary reached. The schedule advances whether or not a
                                // sample is actually taken.
                                if (sampleCollectTimeStamp.Ticks >= sampleCollectionTimeSpan.Ticks)
                                {
                                    // Collection is skipped, not postponed, after a restart or
                                    // resume, or while the device counts as suspended;
                                    // MonitorStateEventChanged sets the suspended state.
                                    if (!deviceInfoHelper.CanCollectDataOnRestartOrResume(monitorName))
                                    {
                                        LOG.Debug($"Skipping Data collection for [{monitorName}], as device is restarted or resumed");
                                    }
                                    else if (!deviceInfoHelper.CanCollectDataForSuspendedState(monitorName))
                                    {
                                        LOG.Debug($"Skipping Data collection for [{monitorName}], as this monitor is blocked for data collection when device in suspended state");
                                    }
                                    else
                                    {
                                        // Runs the monitor once and counts the run on the
                                        // persistor, the same counter that the aggregation branch
                                        // resets to zero.
                                        processedInfo = monitor.MonitorGpType.Run();
                                        int totalDataPoints = processedInfo != null ? processedInfo.Count() : 0;
                                        LOG.Debug($"'{totalDataPoints}' data found for [{monitorName}]");

                                        persistor.RunInvokedCount++;
                                        SavePacket(monitorName, persistor, processedInfo);
                                    }
                                    // Next sample time, from the current group's period.
                                    sampleCollectionTimeSpan = UpdateTimeSpan(monitorGroup.SamplePeriod);

                                    /*For 1 hour aggregation update aggUpdateTimeSpan in SampleCollectTimespan execution as well
                                    as SampleCollectTimespan and aggUpdateTimeSpan are running in parallel*/
                                    if (monitorGroup.AggregationType == AggregationType.Hour)
                                    {
                                        aggUpdateTimeSpan = UpdateTimeSpan(AggregatorTimeSpan);
                                    }

                                    // Writes a start time only when the persistor reports none, so
                                    // the first sample after startup opens a window.
                                    if (!StartTimeFilePresent(persistor))
                                    {
                                        SetStartSampleCollectionTime(persistor, monitorGroup.AggregationType);
                                    }
                                }
                            }
                            catch (TaskCanceledException)
                            {
                                // TaskCanceledException derives from OperationCanceledException
                                // and is caught first, so it does not set isCancelled.
                                LOG.Info($"Received a request to cancel [{monitorName}] execution. ");
                            }
                            catch (OperationCanceledException)
                            {
                                isCancelled = true;

                                LOG.Info($"Received a request to cancel operation [{monitorName}] execution. ");
                            }
                            catch (Exception ex1)
                            {
                                // Any other error is logged, and the loop carries on with its next
                                // pass.
                                LOG.Info($"Error while saving packet sample for monitor [{monitorName}]. Reason: " + ex1.Message);
                            }

                            // With SamplePeriod 0 the loop has no delay. This branch is not
                            // reached on entry, because the loop is only entered with
                            // SamplePeriod > 0.
                            if (monitorGroup.SamplePeriod == 0)
                            {
                                if (isCancelled)
                                {
                                    isCancelled = false;
                                    continue;
                                }
                            }
                            else
                            {
                                // Leaves the loop if the stored Task itself is already marked
                                // canceled.
                                if (providerTask.Value.ProviderTask.IsCanceled)
                                    break;
                                else
                                {
                                    // Waits until the next whole minute, because
                                    // samplePointThreshold is 1 and the isNotAligned argument is
                                    // left false; at 10:17:42 this waits 18,000 ms. A cancel
                                    // during this wait throws outside the inner try and ends the
                                    // method through the outer catch, skipping the finish log.
                                    await Task.Delay(AddDelayInMillisec(samplePointThreshold), providerTask.Value.TaskCancellationToken.Token);
                                }
                            }
                            #endregion
                        }

                        LOG.Info($"The [{monitorName}] monitor execution has finished.");
                        providerTask = null;
                    }
                }
                else
                    LOG.Warn($"Invalid sample period for monitor [{monitorName}]. Informed value: {monitorGroup.SamplePeriod}. The monitor will be ignored.");
            }
            catch (Exception ex)
            {
                LOG.Warn($"Reason : {ex}");
            }
            finally
            {
                // Runs on every exit path. Reporting NotRunning is what lets Notified dispose,
                // refresh and restart the task. With no provider, the logged message is empty.
                StringBuilder statusMessage = new StringBuilder();
                if (monitor?.Provider != null)
                    monitor.Provider.UpdateProviderTaskRunningStatus(ref _taskKeyValues, ProviderExecutionStatus.NotRunning, out statusMessage);
                LOG.Info($"{statusMessage}");
            }
        }

        /// <summary>
        /// Wraps a non-empty result in a PacketSample and saves it. A missing persistor, or a null
        /// or empty result, raises an exception that is caught at once and logged at Info level, so
        /// nothing leaves this method.
        /// </summary>
        private void SavePacket(string monitorName, PacketPersistor persistor, IEnumerable<object> processedInfo)
        {
            try
            {
                if (persistor != null)
                {
                    if (processedInfo != null && processedInfo.Count() > 0)
                    {
                        PacketSample pSample = new PacketSample(processedInfo);
                        persistor.Save(pSample);
                    }
                    else
                        throw new Exception(string.Format("ProcessedInfo is NULL for monitor [{0}]", monitorName));
                }
                else
                    throw new Exception(string.Format("PacketPersistor is NULL for monitor [{0}]", monitorName));
            }
            catch (Exception ex)
            {
                LOG.Info(ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the groups differ in any compared field.
        /// The caller relies on that to decide whether to switch to the newly read group. A null
        /// current group, or an exception such as a null Description, yields false, which means no
        /// change.
        /// </summary>
        private bool HasGroupChanged(MonitorGroup prevObjMonitorGroup, MonitorGroup currObjMonitorGroup)
        {
            bool hasChanged = false;

            try
            {
                if (currObjMonitorGroup != null)
                {
                    // GroupVersion is compared too, so a version change alone counts as a change
                    // even when every setting is equal.
                    if (!prevObjMonitorGroup.Description.Equals(currObjMonitorGroup.Description)
                        || !prevObjMonitorGroup.GroupVersion.Equals(currObjMonitorGroup.GroupVersion)
                        || !prevObjMonitorGroup.SamplePeriod.Equals(currObjMonitorGroup.SamplePeriod)
                        || !prevObjMonitorGroup.AggregationPeriod.Equals(currObjMonitorGroup.AggregationPeriod)
                        || !prevObjMonitorGroup.SamplePointsMin.Equals(currObjMonitorGroup.SamplePointsMin)
                        || !prevObjMonitorGroup.TransferData.Equals(currObjMonitorGroup.TransferData)
                        || !prevObjMonitorGroup.AggregationType.Equals(currObjMonitorGroup.AggregationType)
                        || !prevObjMonitorGroup.TransferType.Equals(currObjMonitorGroup.TransferType)
                    )
                    {
                        hasChanged = true;
                    }
                }
            }
            catch (Exception) { }

            return hasChanged;
        }

        private string GetStartSampleCollectionTime(PacketPersistor persistor)
        {
            // Returns whatever start time the persistor has stored; the loop treats null or empty
            // as none.
            return persistor.GetStartTime();
        }

        /// <summary>
        /// Writes the start of the current window, truncated to the aggregation grid. At
        /// 10:47:23.500, NotAligned gives 10:47:00, Hour gives 10:00:00 and HalfHour gives
        /// 10:30:00; at 10:12, HalfHour gives 10:00:00. Any other type writes default(DateTime).
        /// </summary>
        private void SetStartSampleCollectionTime(PacketPersistor persistor, AggregationType aggType)
        {
            DateTime now = DateTime.Now;
            DateTime sampleCollectionStartTime = default(DateTime);

            switch (aggType)
            {
                case AggregationType.NotAligned:
                    sampleCollectionStartTime = now.Subtract(new TimeSpan(0, 0, 0, now.Second, now.Millisecond));
                    break;
                case AggregationType.Hour:
                    sampleCollectionStartTime = now.Subtract(new TimeSpan(0, 0, now.Minute, now.Second, now.Millisecond));
                    break;
                case AggregationType.HalfHour:
                    if (now.Minute >= 30)
                    {
                        // The minutes past the half hour are subtracted to land on :30; for
                        // example 47 - 30 = 17.
                        int min = (now.Minute - 30);
                        sampleCollectionStartTime = now.Subtract(new TimeSpan(0, 0, min, now.Second, now.Millisecond));
                    }
                    else
                    {
                        sampleCollectionStartTime = now.Subtract(new TimeSpan(0, 0, now.Minute, now.Second, now.Millisecond));
                    }
                    break;
            }

            persistor.SetStartTime(TimeUtils.FormatDateTime(sampleCollectionStartTime));
        }

        private bool StartTimeFilePresent(PacketPersistor persistor)
        {
            try
            {
                // Any exception while reading the flag counts as "no file", which makes the loop
                // write a start time again.
                return persistor.FilePresent;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the absolute time of the next boundary, now plus AddDelayInMillisec. On the
        /// aligned grid, 60 at 10:17 gives 11:00; with NotAligned, 5 at 10:17:42 gives 10:22:00.
        /// </summary>
        private DateTime UpdateTimeSpan(int minutes)
        {
            try
            {
                var nextRunTime = DateTime.Now;
                // isNotAligned is kept per monitor task, and while its group uses NotAligned, its
                // schedules fall back to "now plus N minutes" instead of clock-aligned boundaries.
                return nextRunTime.AddMilliseconds(AddDelayInMillisec(minutes, isNotAligned.Value));
            }
            catch (Exception)
            {
            }
            // On an exception this returns DateTime's minimum value, which is always in the past,
            // so the loop's next boundary check is met at once.
            return default(DateTime);
        }

        #region "Validator, Aggregator Backgorund thread work"
        /// <summary>
        /// Fire-and-forget: the aggregation runs on the thread pool and its exceptions are logged
        /// there, never reaching the loop.
        /// </summary>
        private void InspectResults(MonitorGroup monitorGroup, GroupAggregator aggregator, string startTime, int aggType, object value = null, bool uploadAllAggregated = false)
        {
            Task.Run(() =>
            {
                LOG.Info("Aggregator for group [" + monitorGroup.Description + "] will be executed every [" + monitorGroup.SamplePointsMin + "] seconds.");

                try
                {
                    // The parsed start time is written onto the group object, which the calling
                    // loop also holds.
                    if (!string.IsNullOrEmpty(startTime))
                        monitorGroup.DateTime = TimeUtils.ParseDateTime(startTime, TimeUtils.DATE_TIME_FORMAT);
                    // Builds the StartTime/EndTime pair for the window; a start of 10:00 with
                    // AggregationPeriod 1 gives an EndTime of 11:00.
                    value = SetValues(new string[] { "StartTime", "EndTime" }
               , monitorGroup.DateTime, monitorGroup.DateTime.AddHours(monitorGroup.AggregationPeriod));

                    aggregator.Process(monitorGroup, startTime, value, aggType, uploadAllAggregated);
                }
                catch (Exception ex)
                {
                    LOG.Error("Error whilst processing aggregator. Reason: " + ex.Message);
                }
                LOG.Info("The aggregator execution has finished. ");
            });
        }

        /// <summary>
        /// Blocks the calling thread until the first boundary of the given aggregation type.
        /// NotAligned waits for the next whole minute, Hour for the next full hour and HalfHour for
        /// the next :00 or :30; at 10:17:42 that is 18 s, 2,538 s or 738 s. Any other type waits
        /// zero.
        /// </summary>
        private void AddDelayForAlignedAggregationType(AggregationType aggregationType, CancellationTokenSource tokenSource)
        {
            int delaytime = 0;

            // This is set for the calling monitor's task only, and cleared when its group switches
            // to an aligned type. See UpdateTimeSpan.
            isNotAligned.Value = aggregationType == AggregationType.NotAligned;

            switch (aggregationType)
            {
                case AggregationType.NotAligned:

                    delaytime = AddDelayInMillisec(1);
                    break;

                case AggregationType.Hour:

                    delaytime = AddDelayInMillisec(60);
                    break;

                case AggregationType.HalfHour:

                    delaytime = AddDelayInMillisec(30);
                    break;

                default:

                    break;
            }
            // This blocks rather than awaits, so a cancel throws an AggregateException into the
            // caller.
            Task.Delay(delaytime, tokenSource.Token).Wait();
        }

        /// <summary>
        /// Returns the milliseconds from now to the next run time. The aligned path rounds the
        /// current ticks up to a multiple of the interval. Because ticks count from DateTime's zero
        /// point, intervals that divide a day, such as 1, 30 or 60 minutes, fall on clock
        /// boundaries. The NotAligned path adds the minutes and drops seconds and milliseconds.
        /// </summary>
        private int AddDelayInMillisec(int timeInMinutes, bool isNotAligned = false)
        {
            int delayAddUp = 0;
            try
            {
                DateTime nextRun;
                nextRun = new DateTime();

                DateTime now = DateTime.Now;

                #region "For 1, 30, 60 mins aggregation starts at defined fixed time"
                TimeSpan interval = TimeSpan.FromMinutes(timeInMinutes);

                // Ceiling division: with a 30-minute interval, 10:17:42 rounds up to 10:30:00. A
                // time of exactly 10:30:00 stays put and yields 0, because of the minus one.
                if (!isNotAligned)
                    nextRun = new DateTime(((now.Ticks + interval.Ticks - 1) / interval.Ticks) * interval.Ticks);
                else
                {
                    // For example, 10:17:42.300 plus 5 minutes, minus 42 s and 300 ms, is
                    // 10:22:00.000, a delay of 257,700 ms.
                    DateTime currDateTime = (now.AddMinutes(timeInMinutes));
                    currDateTime = currDateTime.AddSeconds(-now.Second);
                    currDateTime = currDateTime.AddMilliseconds(-now.Millisecond);
                    nextRun = new DateTime(currDateTime.Ticks);
                }

                LOG.Info("Task will be delayed in [" + interval + "] minutes. It will start around [" + nextRun + "]");

                delayAddUp = (int)(nextRun - now).TotalMilliseconds;
                #endregion
            }
            catch (Exception ex)
            {
                // A zero interval divides by zero on the aligned path. That and any other
                // exception are logged and give 0, meaning no delay.
                LOG.Warn($"Not able to Add Delay : Reason : {ex}");
            }
            return delayAddUp;
        }

        private MonitorGroup GetRunningMonitorGroupInfo(string monitorName)
        {
            MonitorGroup monitorGroup = null;
            try
            {
                // Returns the first group listing the monitor. It returns null when no group does,
                // or when a group's Monitors is null and the lookup throws.
                monitorGroup = lstMonitorGroups.Where(item => item.Monitors.Contains(monitorName)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Not able to Get Running MonitorGroup Info : Reason : {ex}");
            }
            return monitorGroup;
        }

        /// <summary>
        /// To Transfer Monitor folder's failed retry files 
        /// </summary>
        private void TransferRetryMonitorFolderFile()
        {
            //Create timer for one hour time interval to check retry folder and transfer it
            retryFolderScanTimer?.Dispose();
            // Enabled starts the countdown at once, so the first transfer comes an hour after
            // Load, not at startup, and AutoReset repeats it hourly. Any previous timer is
            // disposed first, so calling this again leaves one active timer.
            retryFolderScanTimer = new System.Timers.Timer(retryMonitorFolderTimer) { AutoReset = true, Enabled = true }; // 1 hr
            retryFolderScanTimer.Elapsed += new ElapsedEventHandler(MonitorRetryFolderWatcher);
        }

        /// <summary>
        /// Pairs each key with the value at the same index. A key with no matching value gets null
        /// because the out-of-range access is caught. Extra values are ignored, and a duplicate key
        /// throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, dynamic> SetValues(string[] keys, params dynamic[] objValues)
        {
            Dictionary<string, dynamic> value = new Dictionary<string, dynamic>();
            for (int i = 0; i < keys.Length; i++)
            {
                dynamic dictValue = default(dynamic);
                try
                {
                    dictValue = objValues[i];
                }
                catch { }
                value.Add(keys[i], dictValue);
            }
            return value;
        }
        #endregion

        /// <summary>
        /// Builds, without starting, one provider task per monitor that belongs to a group;
        /// Notified starts them later. Returns true whenever groups are loaded, even if some
        /// monitors fail their setup.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (this.CanRunMonitor)
                {
                    foreach (Monitor monitor in MonitorKeeper.Instance.Monitors)
                    {
                        // Monitors without a provider name cannot be matched to a group and are
                        // skipped.
                        string monitorName = monitor?.Provider?.Name ?? string.Empty;
                        if (string.IsNullOrEmpty(monitorName))
                        {
                            LOG.Debug($"[{monitor?.Provider?.Name}][{monitor?.Provider?.DataClassKey}] cannot be 'Null/Empty', skip loading..!!");
                            continue;
                        }

                        MonitorGroup monitorGroup = GetRunningMonitorGroupInfo(monitorName);
                        if (monitorGroup != null)
                        {

                            LOG.Debug("Initializing controller for " + monitorName);
                            try
                            {
                                // The persistor is captured by the task body built below and
                                // passed to every run of that body.
                                PacketPersistor persistor = PersistorFactory.GetPacketPersistorForMonitor(monitorName, true);

                                // An existing entry is kept as it is, so calling Start twice does
                                // not replace a monitor's task.
                                if (!_taskKeyValues.TryGetValue(monitor.DataClassKey, out LazyFunc<PeriodicMonitorGpProviderTask> task))
                                {
                                    task = new LazyFunc<PeriodicMonitorGpProviderTask>(() =>
                                    {
                                        PeriodicMonitorGpProviderTask monitorGpProviderTask = new PeriodicMonitorGpProviderTask()
                                        {
                                            Provider = monitor.Provider,
                                            TaskCancellationToken = new CancellationTokenSource(),
                                        };

                                        // new Task creates the task in the Created state; it runs
                                        // only when Notified calls Start on it. Passing the token
                                        // means a cancel before start moves the task straight to
                                        // Canceled.
                                        monitorGpProviderTask.ProviderTask = new Task(() =>
                                    {
                                        monitorGpProviderTask.TaskStartDatetime = DateTime.Now;
                                        // Runs the async loop to completion by blocking this
                                        // thread on it.
                                        RunMonitorProviders(monitorName, monitor, persistor, monitorGroup, monitorGpProviderTask.TaskCancellationToken).Wait();

                                        // The token is always cancelled by this point, so the next
                                        // line always throws. An OperationCanceledException
                                        // carrying the task's own token ends the Task in the
                                        // Canceled state rather than Faulted, and Notified checks
                                        // for that state.
                                        if (!monitorGpProviderTask.TaskCancellationToken.Token.IsCancellationRequested)
                                            monitorGpProviderTask.TaskCancellationToken.Cancel();

                                        if (monitorGpProviderTask.TaskCancellationToken.IsCancellationRequested)
                                            monitorGpProviderTask.TaskCancellationToken.Token.ThrowIfCancellationRequested();

                                    }, monitorGpProviderTask.TaskCancellationToken.Token);

                                        return monitorGpProviderTask;
                                    }

                                    );

                                    // Reading task.Value runs the factory once, and the entry is
                                    // stored under the provider's DataClassKey.
                                    _taskKeyValues[task.Value.Provider.DataClassKey] = task;
                                }
                            }
                            catch (Exception ex)
                            {
                                LOG.Error($"Unable to process Setup() for monitor [{monitorName}]. Reason: {ex.Message}");
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LOG.Error($"Reason: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Closes each monitor and cancels its token; the loops exit at their next check or wait,
        /// and this method does not wait for them. Returns true even if some monitors fail to
        /// close.
        /// </summary>
        public bool Stop()
        {
            try
            {
                LOG.Debug($"Requesting monitors to Stop...");
                foreach (Monitor monitor in MonitorKeeper.Instance.Monitors ?? Enumerable.Empty<Monitor>())
                {
                    try
                    {
                        LOG.Info($"[{monitor.Provider?.Name}] stop called...");
                        monitor.MonitorGpType?.Close();

                        bool isFound = _taskKeyValues.TryGetValue(monitor.DataClassKey, out LazyFunc<PeriodicMonitorGpProviderTask> task);
                        // An already canceled task is left alone; only live ones get their token
                        // cancelled.
                        if (isFound && !task.Value.ProviderTask.IsCanceled)
                        {
                            LOG.Info($"[{monitor.Provider?.Name}] task Cancel called...");
                            task.Value.TaskCancellationToken?.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"Unable to process Close() for monitor [{monitor?.Provider?.Name}]. Reason: {ex.Message}");
                    }
                }

                if (PowerOptimizationUtils.Instance?.MonitorStateEventsHelper != null)
                {
                    // Unhooks the handler that Load attached, so power events no longer change the
                    // suspended flag.
                    PowerOptimizationUtils.Instance.MonitorStateEventsHelper.MonitorStateChanged -= MonitorStateEventChanged;
                }
                // The retry timer pairs with Load, which creates it again.
                retryFolderScanTimer?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to process Close() Reason: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reconciles every task with whether its provider may collect data now. For an allowed
        /// provider, a task running longer than an hour is restarted and a task that is not running
        /// is started. For a disallowed provider, a running task is stopped and its monitor closed.
        /// Each entry's error goes to the publisher's OnError while the rest continue, and
        /// OnCompleted follows.
        /// </summary>
        public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
        {
            if (publisher == null)
                return;

            ProviderConfigResolverPublisher configResolver = publisher as ProviderConfigResolverPublisher;

            if (configResolver != null)
            {
                try
                {
                    // The allowed-provider map is read once and passed to the publisher for each
                    // provider.
                    ConcurrentDictionary<string, bool> providersAllowedToCollectData = MonitorKeeper.Instance.AllowedProviders;

                    foreach (KeyValuePair<string, LazyFunc<PeriodicMonitorGpProviderTask>> kvp in _taskKeyValues ?? Enumerable.Empty<KeyValuePair<string, LazyFunc<PeriodicMonitorGpProviderTask>>>())
                    {
                        try
                        {
                            var periodicMonitorGpProviderTask = kvp.Value;

                            var currProvider = periodicMonitorGpProviderTask.Value.Provider;

                            if (currProvider == null)
                            {
                                continue;
                            }
                            StringBuilder message = new StringBuilder();
                            bool canCollectData = configResolver.GetProviderAllowedToCollectData(currProvider, providersAllowedToCollectData, ref message);

                            LOG.Debug($"[{currProvider.Name}][{currProvider.DataClassKey}] can collect Data..?? :: [{canCollectData}]");
                            LOG.Debug($"{message}");

                            if (canCollectData)
                            {
                                LOG.Info($"'{periodicMonitorGpProviderTask.Value.Provider.Name}' task status :: [{periodicMonitorGpProviderTask.Value.ProviderStatus}]");

                                // Tasks started more than an hour ago are cancelled and given five
                                // seconds, which blocks this thread; a task started at 09:00 is
                                // cancelled by a notification at 10:05. If the loop's finally has
                                // set NotRunning by then, the task is restarted just below in the
                                // same call.
                                if (DateTime.Now > periodicMonitorGpProviderTask.Value.TaskStartDatetime.AddHours(1))
                                {
                                    if (periodicMonitorGpProviderTask.Value.ProviderStatus == ProviderExecutionStatus.Running || periodicMonitorGpProviderTask.Value.ProviderStatus == ProviderExecutionStatus.StopOrderReceived)
                                    {
                                        periodicMonitorGpProviderTask.Value.ProviderStatus = ProviderExecutionStatus.StopOrderReceived;
                                        periodicMonitorGpProviderTask.Value.TaskCancellationToken.Cancel();

                                        Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                                    }
                                }
                                // Only NotRunning tasks are started. A task still at
                                // StopOrderReceived waits for a later notification.
                                if (periodicMonitorGpProviderTask.Value.ProviderStatus == ProviderExecutionStatus.NotRunning)
                                {
                                    // A finished Task cannot be started again, so a Faulted or
                                    // Canceled one is disposed and replaced through Refresh before
                                    // starting. A task still in Created is started directly.
                                    switch (periodicMonitorGpProviderTask.Value.ProviderTask.Status)
                                    {
                                        case TaskStatus.Faulted:
                                        case TaskStatus.Canceled:

                                            periodicMonitorGpProviderTask.Value.ProviderTask.Dispose();
                                            periodicMonitorGpProviderTask = periodicMonitorGpProviderTask.Refresh();
                                            break;
                                    }
                                    CleanSamplesFolder(periodicMonitorGpProviderTask.Value.Provider.Name);
                                    periodicMonitorGpProviderTask.Value.ProviderTask.Start();

                                    // Status becomes Running at once, and the entry is stored back
                                    // under the same key.
                                    periodicMonitorGpProviderTask.Value.ProviderStatus = ProviderExecutionStatus.Running;
                                    _taskKeyValues[kvp.Key] = periodicMonitorGpProviderTask;
                                }

                            }
                            else
                            {
                                // Only a Running task is stopped. It is marked StopOrderReceived
                                // and cancelled, its monitor is closed, and its sample folder is
                                // cleared.
                                if (periodicMonitorGpProviderTask.Value.ProviderStatus == ProviderExecutionStatus.Running)
                                {
                                    periodicMonitorGpProviderTask.Value.ProviderStatus = ProviderExecutionStatus.StopOrderReceived;

                                    _taskKeyValues[kvp.Key] = periodicMonitorGpProviderTask;

                                    periodicMonitorGpProviderTask.Value.TaskCancellationToken.Cancel();

                                    MonitorKeeper.Instance[periodicMonitorGpProviderTask.Value.Provider.Name].MonitorGpType.Close();
                                    CleanSamplesFolder(periodicMonitorGpProviderTask.Value.Provider.Name);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            configResolver.OnError(this, ex);
                        }
                    }

                    configResolver.OnCompleted(this);
                }
                catch (Exception ex)
                {
                    configResolver.OnError(this, ex);
                }
            }
            else
            {
                LOG.Debug($"[{publisher?.Name}] is not type of '{typeof(ProviderConfigResolverPublisher).Name}'");
                return;
            }
        }

        /// <summary>
        /// Must run before Start, which only acts on the groups loaded here. Returns true in every
        /// case.
        /// </summary>
        public bool Load()
        {
            //Handle Power Management Events
            if (PowerOptimizationUtils.Instance?.MonitorStateEventsHelper != null)
            {
                PowerOptimizationUtils.Instance.MonitorStateEventsHelper.MonitorStateChanged += MonitorStateEventChanged;
            }

            // The timer fires every hour until Stop, and each tick runs the retry transfer on a
            // background task.
            TransferRetryMonitorFolderFile();

            CreateMonitorHistoryFolder();

            // Read Monitor Groups
            List<MonitorGroup> monitorGroups = TaConfigurationFile.Instance.ReadList<MonitorGroup>("monitorGroups");

            // A null list, meaning no groups could be read, wipes the whole monitor data folder.
            // Otherwise only the folders of monitors absent from the groups are pruned.
            if (monitorGroups != null)
            {
                CleanMonitorFolder(false, monitorGroups);

                // Groups are kept only when monitors are loaded and the list is non-empty.
                // Otherwise lstMonitorGroups stays empty and Start returns false.
                if (MonitorKeeper.Instance.RunningMonitors > 0)
                {
                    if (monitorGroups != null && monitorGroups.Count > 0)
                    {
                        LOG.Info("Loaded " + MonitorKeeper.Instance.RunningMonitors + " monitoring classes");

                        this.lstMonitorGroups.AddRange(monitorGroups);
                    }
                    else
                    {
                        LOG.Info("No Monitor Groups configured. Monitors implementations wont be loaded.");
                    }
                }
                else
                {
                    LOG.Info("No monitoring classes were found");
                }
            }
            else
            {
                CleanMonitorFolder(true);
            }

            return true;
        }

        /// <summary>
        /// State 0, monitor off, marks the device suspended and may end the GPU info process. State
        /// 1 marks it active, and any other value only logs. Every monitor loop reads the flag
        /// through deviceInfoHelper.
        /// </summary>
        private void MonitorStateEventChanged(object sender, MonitorStateEventArgs e)
        {
            try
            {
                LOG.Debug($"Into monitor state change event capture - ");
                LOG.Debug($"Monitor state - {e.MonitorState}");

                switch (e.MonitorState)
                {
                    case 0:
                        LOG.Debug($"Monitor is OFF. Assuming device in suspended state");
                        deviceInfoHelper.IsDeviceInSuspendedState = true;
                        KillGPUInfoProcess();
                        break;

                    case 1:
                        LOG.Debug($"Monitor is ON. Assuming device in active state");
                        deviceInfoHelper.IsDeviceInSuspendedState = false;
                        break;

                    default:
                        LOG.Debug($"No valid value for monitor state change event.");
                        break;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while handling monitor state change event - {ex.Message}");
            }
        }

        private void KillGPUInfoProcess()
        {
            try
            {
                // Requires both the handler's static KillGpuProcess flag and the config value to
                // be true. A missing config value reads as null and prevents the kill.
                bool? canKillWhenDeviceInSuspended = TaConfigurationFile.Instance.ReadBool("KillGPUInfoProcess.EnableForModernStandbyMode");
                if (GPUProcessInfoHandler.KillGpuProcess && canKillWhenDeviceInSuspended.HasValue && canKillWhenDeviceInSuspended.Value)
                {
                    GPUProcessInfoHandler gpuProcessHandler = new GPUProcessInfoHandler();
                    LOG.Warn($"Killing TouchpointGpuInfo process.");
                    gpuProcessHandler.KillAllGpuProcess();
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Exception when trying to kill GPUInfo process : {ex.Message}");
            }
        }
    }
}
