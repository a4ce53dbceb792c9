/*
 * Decides when a monitor's aggregate files are sent and sends the result. SendAggregatedContent
 * counts the aggregate files in the monitor's folder. When the count reaches the group threshold
 * or an upload of everything is requested, a DynamicAggregateCreator builds the payload and
 * history file. The payload is sent at once, or, when the group transfer type is Random, each
 * history file is renamed and sent on a task started after a random delay of 1 to 9 seconds. A
 * history file is deleted only after its send succeeds, through the creator kept in _creator.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.IO;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    /// <summary>
    /// This class handles the sending of the content to the cloud.
    /// </summary>
    public class TransferHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TransferHandler));
        private static readonly Random _random = new Random();

        /// <summary>
        /// Minimum number of aggregate files before a send. A value of 0 or less lets every call
        /// send.
        /// </summary>
        private readonly int _monitorGroupTransferData;
        private readonly bool _addDelay;
        /// <summary>
        /// Set by CreateObjectsToTransfer on each build. DeleteAggregatedFiles uses it, so a
        /// deletion before the first build throws a null reference.
        /// </summary>
        private DynamicAggregateCreator _creator;
        public TransferHandler(int monitorGroupTransferData, TransferType monitorGroupTransferType)
        {
            this._monitorGroupTransferData = monitorGroupTransferData;
            this._addDelay = monitorGroupTransferType == TransferType.Random;
        }

        /// <summary>
        /// Example: with a threshold of 6 and 4 files, nothing is sent unless uploadAllAggregated
        /// is true. With no files and uploadAllAggregated true, the creator returns null and
        /// nothing is sent.
        /// </summary>
        public void SendAggregatedContent(string monitor, MonitorGroup monitorGroup, bool uploadAllAggregated, int aggType)
        {
            string[] aggFilesToProcess = CollectedPeriodForMonitor(monitor);
            int collectedEntriesForMonitor = aggFilesToProcess == null ? 0 : aggFilesToProcess.Length;
            if (collectedEntriesForMonitor >= _monitorGroupTransferData || uploadAllAggregated)
            {
                LOG.Info("There are [" + (collectedEntriesForMonitor).ToString() +
                    "] aggregated values availables. Minimum expected: [" +
                    _monitorGroupTransferData.ToString() + "]. Content will be transfered");

                // Building the objects writes the history file and deletes the aggregate files; the
                // history file and payload are then sent.
                TransferObjects(CreateObjectsToTransfer(monitor, monitorGroup, aggFilesToProcess, aggType), monitor);
                return;
            }
            LOG.Info("Not enought aggegation Transfer Data. Minimum needed [" + _monitorGroupTransferData.ToString() +
                 "]. Current: [" + (collectedEntriesForMonitor).ToString() + "]");
        }

        private void TransferObjects(Tuple<string[], string> objectsToTransfer, string monitorName)
        {
            LOG.Debug("Starting to transfer aggregated content ");
            // Null means no files or no events. An empty payload means nothing usable was built.
            if (objectsToTransfer == null ||
                objectsToTransfer.Item1 == null ||
                string.IsNullOrEmpty(objectsToTransfer.Item2))
            {
                return;
            }

            if (_addDelay)
            {
                LOG.Info("Group transfer delay configured configured. Send operation will be scheduled.");
                RandomSendToCloud(objectsToTransfer.Item1, objectsToTransfer.Item2, monitorName);
                return;
            }
            LOG.Info("Group does not have transfer delay. Content will be sent now.");
            SynchedSendToCloud(objectsToTransfer.Item1, objectsToTransfer.Item2, monitorName);
        }
        /// <summary>
        /// The paths passed here are the history file paths from GetSerializedObjects. The
        /// aggregate files were already deleted by the creator.
        /// </summary>
        private void DeleteAggregatedFiles(string[] aggFilesPathToRemove)
        {
            foreach (string aggFilePathToRemove in aggFilesPathToRemove)
            {
                DeleteAggregatedFiles(aggFilePathToRemove);
            }
        }

        private void DeleteAggregatedFiles(string aggFilePathToRemove)
        {
            if (_creator.Delete(aggFilePathToRemove))
            {
                LOG.Debug("Local aggregated file [" + aggFilePathToRemove + "] removed with success");
                return;
            }
            LOG.Warn(string.Format(" Unable to remove local aggregated file at path [{0}].", aggFilePathToRemove));
        }

        /// <summary>
        /// On failure the file is kept and nothing here retries. For a scheduled send, the kept
        /// file still has the scheduled extension.
        /// </summary>
        private void SynchedSendToCloud(string[] aggFileId, string aggContent, string monitorName)
        {
            bool sent = Send(aggContent, monitorName);
            if (sent)
            {
                LOG.Info("Content succesfully sent to the cloud.");
                DeleteAggregatedFiles(aggFileId);
                return;
            }
            LOG.Warn("Unable to send content to the cloud.");
        }

        /// <summary>
        /// Each file is renamed before its task is queued, and the task deletes the renamed path.
        /// If a rename fails, the loop stops, so later files are neither renamed nor sent.
        /// </summary>
        private void RandomSendToCloud(string[] aggFiles, string aggContent, string monitorName)
        {
            foreach (string aggFile in aggFiles)
            {
                string auxAggFileId;
                Task sendToCloudTask;
                try
                {
                    auxAggFileId = aggFile + TouchpointAnalyticsClientConstants.SCHEDULED_EXTENSION;
                    File.Move(aggFile, auxAggFileId);
                }
                catch (Exception e)
                {
                    LOG.Error("Unable to mark file [" + aggFile + "] for schedule. Reason: " + e.Message);
                    break;
                }
                // Each queued task sends the same content, and after success it deletes the file
                // it renamed.
                sendToCloudTask = new Task(() => { SynchedSendToCloud(new[] { auxAggFileId }, aggContent, monitorName); });
                SendWithDelay(sendToCloudTask);
            }
        }
        /// <summary>
        /// As async void it is not awaited by the caller. The delay runs in the background, the
        /// task is started after it, and failures inside the task do not reach the caller.
        /// </summary>
        private async void SendWithDelay(Task transferTask)
        {
            var timeToDelay = GenerateDelay();
            LOG.Info("Scheduling transfer task to start in [" + timeToDelay.ToString() + "] ms.");
            await Task.Delay(timeToDelay);
            LOG.Info(" Scheduled transfer task will start now.");
            transferTask.Start();
        }

        private int GenerateDelay()
        {
            // Whole seconds from 1 to 9, since the upper bound of Next is exclusive. This gives
            // 1000 to 9000 ms. One shared Random, so calls in quick succession still differ.
            lock (_random)
            {
                return _random.Next(1, 10) * 1000;
            }
        }

        /// <summary>
        /// A new uploader is created and authenticated for each send. The result of SaveToDisk is
        /// the success value that decides whether the file is deleted.
        /// </summary>
        private bool Send(string contentToSend, string monitorName)
        {
            CloudUploaderHandler cloudUploaderHandler = new CloudUploaderHandler();
            cloudUploaderHandler.Authenticate();
            return cloudUploaderHandler.SaveToDisk(contentToSend, monitorName, false);
        }


        /// <summary>
        /// Replacing _creator means later deletions, including those of tasks still waiting, go
        /// through the newest creator. Delete uses no creator state, so this does not change which
        /// file is deleted.
        /// </summary>
        private Tuple<string[], string> CreateObjectsToTransfer(string monitor, MonitorGroup monitorGroup, string[] aggFilesToProcess, int aggType)
        {
            _creator = new DynamicAggregateCreator(aggFilesToProcess, monitorGroup);
            return _creator.GetSerializedObjects(aggType);
        }

        private string[] CollectedPeriodForMonitor(string monitor)
        {
            return GetListOfAggFiles(monitor);
        }

        /// <summary>
        /// Returns the files with the aggregation extension in the monitor folder. Returns an empty
        /// array when the folder is missing or listing fails.
        /// </summary>
        private string[] GetListOfAggFiles(string monitor)
        {
            string aggPath = GetPathForMonitor(monitor);

            string[] foundAggFiles = new string[0];

            if (!Directory.Exists(aggPath))
            {
                LOG.Debug("No aggregation files were found for monitor [" + monitor + "].");
                return foundAggFiles;
            }
            try
            {
                foundAggFiles = Directory.GetFiles(aggPath, "*" + TouchpointAnalyticsClientConstants.AGGREGATIONS_EXTENSION);
                LOG.Debug("Found [" + foundAggFiles.Length.ToString() + "] aggregation files for monitor [" + monitor + "].");
            }
            catch (Exception e)
            {
                LOG.Error("Unable to look for .agg files at [" + aggPath + "]. Reason: " + e.Message);
            }
            return foundAggFiles;
        }

        /// <summary>
        /// The constant is joined without a separator, so it has to end with one for the monitor
        /// folder to be a subfolder. This folder name is what DynamicAggregateCreator reads back as
        /// the prefix for history file names.
        /// </summary>
        private string GetPathForMonitor(string monitor)
        {
            return TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + monitor + Path.DirectorySeparatorChar;
        }
    }

}
