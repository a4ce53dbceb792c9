/*
 * Samples running processes, folds them into one record per image name and adds the results to an
 * encrypted JSON history file. StartCollection gets the process list from ProcessInfoUtils and
 * merges processes that share an ImageName. It then opens the history through
 * RunningApplicationData, whose path constructor takes a file mutex and decrypts and deserializes
 * the stored list into a dictionary keyed by ImageName. For each image, the run time is added to
 * the history entry and the sample count goes up; images not seen before are inserted. Save then
 * serializes, encrypts and writes the values, and it is the step that releases the mutex.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointTOPAnalyticsWindowsClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime
{
    /// <summary>
    /// Stores each record under the DataClassKey property name. The history file holds an encrypted
    /// JSON array of these wrappers.
    /// </summary>
    internal sealed class WindowsAppsRunningTimeDataClassWrapper
    {
        [JsonProperty(WindowsAppsRunningTimeDataClass.DataClassKey)]
        public WindowsAppsRunningTimeDataClass Data { get; set; }
    }

    /// <summary>
    /// Every property is required when deserializing. A record missing one makes the load throw,
    /// and the path constructor then starts from an empty history.
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    internal sealed class WindowsAppsRunningTimeDataClass : DataClass
    {
        public const string DataClassKey = "7.50";
        public override string ClassVersion { get { return "1.1"; } }
        [JsonProperty("1")]
        public string MonitorGroup   { get; set; }
        [JsonProperty("2")]
        public string ProductName    { get; set; }
        [JsonProperty("3")]
        public string Description    { get; set; }
        [JsonProperty("4")]
        public string ImageName      { get; set; }
        [JsonProperty("5")]
        public string ProcessType    { get; set; }
        /// <summary>
        /// Seconds. Each sample is capped at the cycle time, and the history entry holds the sum
        /// over all samples.
        /// </summary>
        [JsonProperty("6")]
        public double TimeRunning    { get; set; }
        /// <summary>
        /// Number of collection cycles in which the image was seen. It starts at 1 and goes up by
        /// one on each merge into the history.
        /// </summary>
        [JsonProperty("7")]
        public uint SamplePointsActual    { get; set; }
        [JsonProperty("8")]
        public string ProductVersion { get; set; }
        [JsonProperty("9")]
        public string ProductType { get; set; }
        [JsonProperty("DT")]
        public override System.DateTime DateTime { get; set; }
    }

    /// <summary>
    /// History of run times keyed by ImageName. The path constructor takes the file mutex, and
    /// Save releases it; a constructor that throws releases it itself.
    /// </summary>
    internal class RunningApplicationData : IDisposable
    {
        /// <summary>
        /// Set only by the path constructor and used by Save as the target file.
        /// </summary>
        private string m_jsonFilePath = null;
        /// <summary>
        /// Marks that Save has already run. A second Save returns without writing and without
        /// releasing the mutex again.
        /// </summary>
        private bool m_disposed = false;
        private static readonly ILog LOG =LogManager.GetLogger(typeof(RunningApplicationData));

        /// <summary>
        /// History entries keyed by ImageName, the same key that StartCollection uses to merge.
        /// </summary>
        public Dictionary<string, WindowsAppsRunningTimeDataClassWrapper> ApplicationsRunningTime { get; private set; }

        public RunningApplicationData(string jsonFile)
        {
            m_jsonFilePath = jsonFile;
            m_disposed = false;
            // Dispose is empty. Save must run on every path after this, or the mutex is never
            // released; a file that cannot be opened releases it here and throws.
            TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex();
            // With no file yet, the history starts empty while the mutex stays held until Save.
            if (File.Exists(m_jsonFilePath))
            {
                StreamReader reader;
                try
                {
                    reader = new StreamReader(m_jsonFilePath);
                }
                catch
                {
                    TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex();
                    throw;
                }
                using (StreamReader sr = reader)
                {
                    try
                    {
                        List<WindowsAppsRunningTimeDataClassWrapper> data =
                            Newtonsoft.Json.JsonConvert.DeserializeObject<List<WindowsAppsRunningTimeDataClassWrapper>>
                                (CryptoUtils.DecryptString(sr.ReadToEnd()));
                        // ToDictionary throws on duplicate image names or a record with null Data.
                        // That failure is logged below, the property stays null, and an empty
                        // dictionary replaces it.
                        ApplicationsRunningTime =  data.ToDictionary(m=> m.Data.ImageName, m=>m);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Error occured while loading win running time file.\nEx : " + ex);
                    }
                }
            }
            // Covers both a missing file and a failed load, so ApplicationsRunningTime is never
            // null after construction.
            if (ApplicationsRunningTime == null)
            {
                ApplicationsRunningTime = new Dictionary<string, WindowsAppsRunningTimeDataClassWrapper>();
            }
        }

        /// <summary>
        /// Builds an empty history with no file path and takes no mutex.
        /// </summary>
        public RunningApplicationData()
        {
            ApplicationsRunningTime = new Dictionary<string, WindowsAppsRunningTimeDataClassWrapper>();
            m_disposed = false;
        }

        public void Save()
        {
            // Locks the instance, so concurrent Save calls write and release only once.
            lock (this)
            {
                if (m_disposed)
                {
                    return;
                }
                m_disposed = true;
                try
                {
                    // Opening the StreamWriter truncates any existing file before anything new is
                    // written.
                    using (StreamWriter sw = new StreamWriter(m_jsonFilePath))
                    {
                        try
                        {
                            String data = Newtonsoft.Json.JsonConvert.SerializeObject(ApplicationsRunningTime.Values);
                            data = CryptoUtils.EncryptString(data);
                            sw.Write(data);
                        }
                        catch (Exception ex)
                        {
                            // If serialization or encryption fails, the file has already been
                            // truncated, so it is left empty.
                            LOG.Error("Error occured while saving win running time file.\nEx : " + ex);
                        }
                    }
                }
                finally
                {
                    // Released after the writer is closed, so the next holder sees the complete file,
                    // and also when the file cannot be opened.
                    TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex();
                }
            }
        }

        /// <summary>
        /// Does nothing, so leaving a using block does not release the mutex.
        /// </summary>
        public void Dispose()
        {
        }
    }

    class WindowsAppsRunningTimeCollection
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RunningApplicationData));
        /// <summary>
        /// History file inside HistoryFolder, shared by every collection cycle.
        /// </summary>
        static private string sHistoryFile = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "WindowsAppRunTime.json");

        /// <summary>
        /// Returns one record per ImageName for the current processes. The dictionary is empty when
        /// the process utility returns null or has no app list.
        /// </summary>
        private static Dictionary<string, WindowsAppsRunningTimeDataClassWrapper> GetCurrentProcessesTimeRunning(double cycleTime, string monitorGpName)
        {
            Dictionary<string, WindowsAppsRunningTimeDataClassWrapper> runningInstances = new Dictionary<string, WindowsAppsRunningTimeDataClassWrapper>();
            ProcessInfoList<AppRunningTimeData> processInfos = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.ProcessInfoUtils.GetWinRunningTimeResult(Path.GetTempPath());
            if (processInfos == null)
            {
                LOG.Error("Failed to get Processes using ProcessInfo utility");
                return runningInstances;
            }
            if (processInfos.Apps == null)
            {
                LOG.Error("Failed to get Processes Apps using ProcessInfo utility");
                return runningInstances;
            }

            foreach (AppRunningTimeData process in processInfos.Apps)
            {
                try
                {
                    // Process ids below 4 are skipped.
                    if (process.Id < 4)
                    {
                        continue;
                    }
                    WindowsAppsRunningTimeDataClassWrapper runningInstance = new WindowsAppsRunningTimeDataClassWrapper();
                    runningInstance.Data = new WindowsAppsRunningTimeDataClass();
                    // Falls back to the process name when there is no product name.
                    runningInstance.Data.ProductName = string.IsNullOrEmpty(process.ProductName) ? process.ProcessName : process.ProductName;
                    // A null image name becomes an empty string, so all such processes merge under
                    // the "" key.
                    runningInstance.Data.ImageName = process.ImageName == null ? "" : process.ImageName;
                    runningInstance.Data.Description = process.Description == null ? "" : process.Description;
                    runningInstance.Data.DateTime = DateTime.Now;
                    // Seconds from process start to the record time, capped at cycleTime. With a
                    // cycle of 60, a process started 300 s earlier counts 60 and one started 20 s
                    // earlier counts 20.
                    double processRunTime = (process.RecordTime - process.StartTime).TotalSeconds;
                    processRunTime = processRunTime > cycleTime ? cycleTime : processRunTime;
                    runningInstance.Data.TimeRunning = processRunTime;
                    try
                    {
                        WindowsAppsRunningTimeDataClassWrapper existingInstance;
                        // Processes sharing an ImageName collapse into one entry that keeps the
                        // longest run time and counts every process. Times 30, 50, 40 give
                        // TimeRunning 50 and Instance 3.
                        if (runningInstances.TryGetValue(runningInstance.Data.ImageName, out existingInstance))
                        {
                            if (existingInstance.Data.TimeRunning < processRunTime)
                            {
                                existingInstance.Data.TimeRunning = processRunTime;
                            }
                            // Instance counts the processes seen for this image in the current
                            // sample.
                            existingInstance.Data.Instance = existingInstance.Data.Instance + 1;

                        }
                        else
                        {
                            // Only the first process seen for an image sets type, version, bitness
                            // and monitor group. Later processes change only the time and the
                            // count.
                            if (process.ProcessType == (int)ProcessType.APP_PROCESS)
                                runningInstance.Data.ProcessType = "AppProcess";
                            else
                                runningInstance.Data.ProcessType = "BackgroundProcess";
                            runningInstance.Data.ProductVersion = process.ProductVersion == null ? "" : process.ProductVersion;
                            runningInstance.Data.SamplePointsActual = 1;
                            runningInstance.Data.Instance = 1;
                            if (process.ProductType == (int)ProductType.PtProductType64Bit)
                                runningInstance.Data.ProductType = "64-BIT";
                            else
                                runningInstance.Data.ProductType = "32-BIT";
                            runningInstance.Data.MonitorGroup = monitorGpName;
                            runningInstances[runningInstance.Data.ImageName] = runningInstance;
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Failed while reading process info.\nEx : " + ex);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Failed while reading process id or name.\nEx : " + ex);
                }
            }
            return runningInstances;
        }

        public static void StartCollection(double cycleTime, string monitorGpName)
        {
            new WindowsAppsRunningTimeCollection();
            LOG.Debug("Started collection of WinRuntime");
            // Processes are sampled before the history file's mutex is taken, so the slow part
            // does not hold the lock.
            Dictionary<string, WindowsAppsRunningTimeDataClassWrapper> runningInstances = GetCurrentProcessesTimeRunning(cycleTime, monitorGpName);
            try
            {
                // Makes sure the history folder exists so Save can create the file. A failure here
                // is only logged, and collection goes on.
                DirectoryInfo di = new DirectoryInfo(TouchpointAnalyticsClientConstants.HistoryFolder);
                if (!di.Exists)
                {
                    di.Create();
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Failed to create " + TouchpointAnalyticsClientConstants.HistoryFolder + " with exeption " + ex.Message);
            }
            // Takes the mutex and loads the history. It throws, after releasing the mutex, only
            // when an existing file cannot be opened.
            using (RunningApplicationData jsonObject = new RunningApplicationData(sHistoryFile))
            {
                Dictionary<string, WindowsAppsRunningTimeDataClassWrapper> historyData = jsonObject.ApplicationsRunningTime;
                foreach (var instance in runningInstances)
                {
                    try
                    {
                        if (historyData.ContainsKey(instance.Key))
                        {
                            var historyInstance = historyData[instance.Key];
                            // Run times accumulate across samples: history 120 plus a sample of 60
                            // gives 180. Instance keeps the largest per-sample count, and the
                            // sample count goes up by one.
                            historyInstance.Data.TimeRunning += instance.Value.Data.TimeRunning;
                            if (instance.Value.Data.Instance > historyInstance.Data.Instance)
                            {
                                historyInstance.Data.Instance = instance.Value.Data.Instance;
                            }
                            historyInstance.Data.SamplePointsActual++;

                        }
                        else
                        {
                            // A new image is stored as sampled, with SamplePointsActual 1 and its
                            // Instance count.
                            historyData[instance.Key] = instance.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Writes the merged history and releases the mutex. Errors on single entries are
                // caught inside the loop, so this line is still reached.
                jsonObject.Save();
            }
        }
    }
}
