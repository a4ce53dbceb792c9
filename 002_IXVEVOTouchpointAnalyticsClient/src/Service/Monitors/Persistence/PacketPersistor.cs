/*
 * Stores a monitor's sample packets as JSON lines in an encrypted file under a per-monitor folder,
 * hands a frozen copy of them to processing, and keeps a separate start-time file beside them.
 * Save writes packets stamped with RunInvokedCount, and FreezeForProcessing moves the live file to
 * a ".tmp" copy so that new saves begin a fresh file. GetContentForProcessing and SamplesAvailable
 * read that copy, and CommitProcessing or Rollback then delete it. One static lock is shared by
 * all instances, so the file work of every monitor's persistor is serialized. The last saved
 * OperationID is read back at construction so numbering continues across restarts.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence
{
    public class PacketPersistor : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PacketPersistor));
        private readonly string _basePath = TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER;
        /// <summary>
        /// Static, so one lock covers every instance; C# locks are re-entrant, so
        /// FreezeForProcessing can reach ReadAll through the testing copy while it already holds
        /// this lock.
        /// </summary>
        private static readonly object _fileHandler = new object();
        private string _monitorBinded;
        /// <summary>
        /// Path of the frozen copy; it stays null for instances built with isSetUpCall true until
        /// FreezeForProcessing assigns it.
        /// </summary>
        private string _tmpFile;
        /// <summary>
        /// Holds the monitor folder path during initialization and afterwards the full path of the
        /// live sample file.
        /// </summary>
        private string _path;
        private string _testingTempFilePath;
        private string _sampleStartTimeFile
        {
            get { return new DirectoryInfo(_path).Parent.FullName + "\\starttime_v2.dat"; }
        }

        /// <summary>
        /// Operation ID that Save stamps on each packet; Save never changes it. It is restored from
        /// the last saved line at construction and reset to zero when a new folder is created, on
        /// Dispose and on a successful commit.
        /// </summary>
        public int RunInvokedCount
        {
            get; set;
        }

        /// <summary>
        /// Gets a value on how many samples are available for serialization.
        /// </summary>
        public int SamplesAvailable
        {
            // Counts the lines of the frozen copy, not of the live file; a read error or a null
            // result gives 0.
            get
            {
                try
                {
                    var content = ReadAll(_tmpFile);
                    return content?.Length ?? 0;
                }
                catch (Exception) { }
                return 0;
            }
        }

        /// <summary>
        /// Reports whether the start-time file exists, not the sample file.
        /// </summary>
        public bool FilePresent
        {
            get
            {
                return File.Exists(_sampleStartTimeFile);
            }
        }

        public PacketPersistor(string associatedMonitor, bool isSetUpCall)
        {
            InitializeInstance(associatedMonitor, isSetUpCall);
        }

        /// <summary>
        /// Initialize the instance persistence properties
        /// </summary>
        /// <param name="monitorName">Type of monitor to be instantiated</param>
        /// <param name="isSetUpCall">CallOriginatorFlag</param>
        private void InitializeInstance(string monitorName, bool isSetUpCall)
        {
            lock (_fileHandler)
            {
                #region Path calculation
                _path = _basePath + monitorName + "\\";
                // A set-up call wipes the monitor folder, so the existing-file check below finds
                // nothing and the counter stays 0.
                if(isSetUpCall && IOHandler.DeleteFolder(_path))
                {
                    LOG.Info($"[{_path}]  Folder Deleted at Service Start.");
                }
                if (!Directory.Exists(_path))
                {
                    LOG.Debug($"Creating [{_path}] directory.");
                    Directory.CreateDirectory(_path);

                    RunInvokedCount = 0;
                }
                _monitorBinded = monitorName;
                // From here on, _path names the sample file inside the monitor folder rather than
                // the folder itself.
                _path += TouchpointAnalyticsClientConstants.SAMPLE_FILE_NAME;
                if (!isSetUpCall)// For only for Service side.
                {
                    // Only service-side instances get a frozen-copy path here, and any copy left
                    // from an earlier run is deleted, so its unprocessed lines are discarded.
                    _tmpFile = _path + ".tmp";

                    IOHandler.DeleteFile(_tmpFile);
                }
                #endregion
                // Restores numbering: if the last line holds OperationID 7, Save keeps stamping 7
                // until RunInvokedCount is set elsewhere.
                if (File.Exists(_path))
                {
                    LOG.Debug($"Path [{_path}] already exists. Retrieving the last operation ID.");
                    RunInvokedCount = LoadLastOperationId();
                }
            }
        }

        /// <summary>
        /// Validates if the underlying metric persistor file are there, and if so retrieve the last known OperationID based on their BY value property.
        /// </summary>
        /// <returns></returns>
        private int LoadLastOperationId()
        {
            // ReadLast gives null both for an empty file and for an unparsable last line, and
            // either case leaves the ID at 0.
            dynamic latestPkt = ReadLast();
            int operationId = 0;
            if (latestPkt == null)
            {
                LOG.Debug($"Persistor information for monitor [{_monitorBinded}]: Last content was not found or doesnt have an operation ID.");
            }
            else
            {
                // Dynamic member access on the parsed JSON; the OperationID value is converted to
                // int on assignment.
                operationId = latestPkt.OperationID;
                LOG.Debug($"Persistor information for monitor [{_monitorBinded}]: Found [{operationId}] as the last Operation ID persisted.");
            }
            return operationId;
        }
        /// <summary>
        /// Return last serialized sample
        /// </summary>
        /// <returns></returns>
        private dynamic ReadLast()
        {
            lock (_fileHandler)
            {
                #region  Read lines
                // The last line is taken as the newest packet; only that line is parsed, so
                // earlier lines go unchecked.
                var lines = IOHandler.ReadEncryptedLines(_path);
                if (lines.Length == 0)
                {
                    LOG.Warn($"Content from [{_path}] cannot be used.");
                    return null;
                }
                var content = lines.Last();
                #endregion

                #region Read last line and dump as dynamic
                dynamic deserializedPacket = null;
                try
                {
                    // A parse failure is logged and yields null instead of throwing, so a corrupt
                    // last line does not stop construction.
                    deserializedPacket = JsonConvert.DeserializeObject(content);
                }
                catch (Exception e)
                {
                    LOG.Error($"Unable to deserialize content from [{_path}]. Reason: {e.Message}");
                }
                return deserializedPacket;
                #endregion
            }
        }

        public object Bind => _monitorBinded;

        /// <summary>
        /// Only resets the counter; no file or handle is released.
        /// </summary>
        public void Dispose()
        {
            RunInvokedCount = 0;
        }
        public void Save(PacketSample pkt)
        {
            // Stamped before serialization so the JSON line carries the current ID.
            pkt.OperationID = RunInvokedCount;
            string sampleToWrite = pkt.ToString();
            // PacketSample.ToString returns an empty string when serialization fails, so such
            // packets are dropped with a debug log.
            if (string.IsNullOrEmpty(sampleToWrite))
            {
                LOG.Debug($"No content to be saved. Ignoring packet.");
                return;
            }

            lock (_fileHandler)
            {
                // A false result is logged and the packet is lost; no retry is made.
                if (!IOHandler.PersistLine(_path, sampleToWrite, true))
                {
                    LOG.Warn($"The content was not persisted on [{_path}] path on disk.");
                    return;
                }

                LOG.Info(string.Format("Content saved at path [" + _path + "] DateTime [{0}].", DateTime.Now));
            }
        }

        // this method is used to save file content on client side.
        public void SetStartTime(string content)
        {
            // The start time is written to a hidden file; a failure is only logged, not thrown.
            if (IOHandler.PersistLineInHiddenFile(_sampleStartTimeFile, content, false))
            {
                LOG.Info(string.Format("Successfully save StartTime at path : [{0}]", _sampleStartTimeFile));
            }
            else
            {
                LOG.Warn(string.Format("Not able to save StartTime at path : [{0}]", _sampleStartTimeFile));
            }
        }

        public string GetStartTime()
        {
            string content = string.Empty;
            try
            {
                // Any exception while reading yields an empty string.
                content = IOHandler.ReadEncryptedContent(_sampleStartTimeFile);
            }
            catch (Exception)
            {
            }
            return content;
        }

        public object[] GetContentForProcessing()
        {
            string[] rawContent;
            try
            {
                // Reads the frozen copy made by FreezeForProcessing, not the live file.
                rawContent = ReadAll(_tmpFile);
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to read content from [{_tmpFile}]. Reason: {e.Message}");
                IOHandler.DeleteFile(_tmpFile);  // Avoid the plugin from entering on ciclclic error where the file is corrupted
                return new object[0];
            }

            try
            {
                // ToArray forces each line's deserialization inside the try, so one bad line
                // discards the whole copy and returns an empty array rather than a partial one.
                return rawContent.Select(JsonConvert.DeserializeObject).ToArray();
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to deserialize content from [{_tmpFile}]. Reason: {e.Message}");
                IOHandler.DeleteFile(_tmpFile);  // Avoid the plugin from entering on ciclclic error where the file is corrupted
                return new object[0];
            }
        }

        private string[] ReadAll(string pathToUse)
        {
            // Reads under the shared lock so they do not overlap a move or write by any instance.
            lock (_fileHandler)
            {
                return IOHandler.ReadEncryptedLines(pathToUse);
            }
        }

        //Freezes the current state of the content of the sample for processing on a separate file, which will be deleted once processed.
        internal void FreezeForProcessing()
        {
            lock (_fileHandler)
            {
                try
                {
                    // The live file is moved, not copied, so saves after this begin a new sample
                    // file while the copy is processed; an older copy is removed first because
                    // File.Move throws when the target exists.
                    if (File.Exists(_tmpFile))
                    {
                        LOG.Debug($"Temporary file [{_tmpFile}] already exists. Deleting it.");
                        IOHandler.DeleteFile(_tmpFile);
                    }
                    // Assigned here so that instances built with isSetUpCall true, which had no
                    // copy path, get one.
                    _tmpFile = _path + ".tmp";
                    File.Move(_path, _tmpFile);
                    File.Delete(_path);

                    // Runs after the move so the testing copy reflects the frozen lines; its own
                    // errors are caught inside it and never reach the catch below.
                    EnableMonitorTestingFolder();
                }
                catch (Exception e)
                {
                    LOG.Error($"Unable to freeze file [{_path}]. Reason: {e.Message}");
                    // If the move fails, e.g. because no sample file exists yet, whatever remains
                    // at the live path is deleted and its lines are lost.
                    IOHandler.DeleteFile(_path);
                }
            }
        }

        private void EnableMonitorTestingFolder()
        {
            try
            {
                // Active only when the testing property is set; the copy goes to a folder named
                // after the monitor folder under the testing root, replacing any older copy there.
                if (TestingProperties.Instance.TestEnableMonitorTesting)
                {
                    string folderPath = TouchpointAnalyticsClientConstants.SAMPLE_TESTING_FOLDER + new DirectoryInfo(_path).Parent.Name + "\\";
                    _testingTempFilePath = folderPath + TouchpointAnalyticsClientConstants.SAMPLE_FILE_NAME + TouchpointAnalyticsClientConstants.TESTING_EXTENSION;
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    if (File.Exists(_testingTempFilePath))
                    {
                        File.Delete(_testingTempFilePath);
                    }
                    WriteMonitorDataInTestingFolder("Release");
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Error Occured while Enabling Testing Monitor Folder Exception : " + e);
            }
        }

        private void WriteMonitorDataInTestingFolder(string mode)
        {
            try
            {
                // Copies the lines of the frozen copy one per line; an empty or null result writes
                // no testing file, and mode appears only in the warning.
                var lines = ReadAll(_tmpFile);
                if (lines != null && lines.Length > 0)
                {
                    var builder = new StringBuilder();
                    foreach (string line in lines)
                    {
                        builder.AppendLine(line);
                    }
                    File.WriteAllText(_testingTempFilePath, Convert.ToString(builder));
                }
            }
            catch (Exception e)
            {
                LOG.Warn(string.Format("Error while Write Monitor Data In TestingFolder in [{0}] Mode at path [{1}] : Exception : {2}", mode, _testingTempFilePath, e));
            }
        }

        /// <summary>
        /// Deletes the frozen state of the persistor file.
        /// </summary>
        public bool CommitProcessing()
        {
            lock (_fileHandler)
            {
                // Only a successful delete resets the counter, so after a failed commit both the
                // copy and the ID remain.
                if (IOHandler.DeleteFile(_tmpFile))
                {
                    RunInvokedCount = 0;
                    return true;
                }
                LOG.Warn($"Unable to comit file [{_path}].");
                return false;
            }
        }

        /// <summary>
        /// Used when the metric is processed no further processing for retrieved metric is needed
        /// </summary>
        public void Rollback() {
            lock (_fileHandler)
            {
                // Removes the frozen copy like CommitProcessing does, but leaves RunInvokedCount
                // unchanged and reports no result.
                IOHandler.DeleteFile(_tmpFile);
            }
        }

        //Method use to delete single file not based on tmp extension.
        public void deleteSampleFile()
        {
            lock (_fileHandler)
            {
                // Removes only the live sample file; any frozen copy stays.
                IOHandler.DeleteFile(_path);
            }
        }

        /// <summary>
        /// Deletes the persistor file
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // Deletes the frozen copy and then the live file; exceptions are logged as
                // warnings.
                IOHandler.DeleteFile(_tmpFile);
                IOHandler.DeleteFile(_path);
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to Clean the Folder Reason : " + e);
            }

        }
    }
}
