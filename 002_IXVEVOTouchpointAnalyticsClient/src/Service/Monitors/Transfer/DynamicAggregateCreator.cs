/*
 * Turns the aggregate files of one monitor into numbered JSON events, keeps them in the monitor
 * history folder and returns the payload to send. GetSerializedObjects drives the work. It first
 * writes a monitor group event if the group settings differ from the newest stored one. It then
 * reads the newest history file of the monitor to find the highest instance number "I" and numbers
 * the new events from there. CreateAggregatedEvents reads each aggregate file through
 * MonitorKeeper and ObjectCreator and records each file it read in _aggFilesProcessed.
 * GetSerializedObjects deletes those files only after the payload is saved, or when they gave no
 * events.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    /// <summary>
    /// This class builds the serialized aggregated events of a monitor group.
    /// </summary>
    public class DynamicAggregateCreator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicAggregateCreator));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(DynamicAggregateCreator));

        /// <summary>
        /// Paths given by the caller. GetSerializedObjects takes the parent folder name of the
        /// first one as the prefix of this monitor's history files.
        /// </summary>
        private readonly string[] _aggFilesToProcess;
        /// <summary>
        /// Filled by CreateAggregatedEvents with each file it could read, in order.
        /// GetSerializedObjects deletes these.
        /// </summary>
        private readonly List<string> _aggFilesProcessed = new List<string>();

        private MonitorGroup monitorGroup;
        /// <summary>
        /// Leaves the file list and monitorGroup unset, so GetSerializedObjects returns null at
        /// once. Only CreateUnitEvent, CreateEventData and Delete are of use on such an instance.
        /// </summary>
        public DynamicAggregateCreator()
        {
        }
        public DynamicAggregateCreator(string[] files, MonitorGroup monitorGroup)
        {
            _aggFilesToProcess = files;
            this.monitorGroup = monitorGroup;
        }

        public Tuple<string[], string> GetSerializedObjects(int aggType)
        {
            var monitorHistoryFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
            Tuple<string[], string> response = null;

            // A null or empty list returns before anything is written or deleted.
            if (_aggFilesToProcess == null || !_aggFilesToProcess.Any())
            {
                return response;
            }
            // Null when the newest MonitorGroup_ history file already holds an equal event, so an
            // unchanged group adds no file.
            List<JObject> monitorGroupEvent = CreateMonitorGroupEvent();

            if (monitorGroupEvent != null && monitorGroupEvent.Count > 0)
            {
                IOHandler.PersistText(monitorHistoryFolder.FullName,
                            $"MonitorGroup_{TimeUtils.UtcNowTimestamp()}.json",
                            SerializeObject(monitorGroupEvent), false);
            }

            List<JObject> aggregatedEvents = new List<JObject>();
            // Only the first path is used. All files are taken to share one monitor folder, whose
            // name prefixes the history files both when the last instance number is read and when
            // the new file is written.
            var directoryInfo = new DirectoryInfo(_aggFilesToProcess.FirstOrDefault());
            string fileName = directoryInfo.Parent.Name;
            // 0 when there is no earlier history file for this monitor or it cannot be read.
            var instanceValue = GetEventInstance(monitorHistoryFolder, fileName);
            aggregatedEvents.AddRange(CreateAggregatedEvents(aggType, instanceValue));

            if (aggregatedEvents != null && aggregatedEvents.Count > 0)
            {
                var payload = SerializeObject(aggregatedEvents);
                // SerializeObject returns an empty string on failure. Then nothing is saved, the
                // read files are kept and null is returned.
                if (!string.IsNullOrEmpty(payload))
                {
                    fileName = fileName + $"_{TimeUtils.UtcNowTimestamp()}.json";
                    IOHandler.PersistText(monitorHistoryFolder.FullName, fileName, payload, false);
                    // The aggregate files are deleted only now that their events are in the payload.
                    _aggFilesProcessed.ForEach(file => Delete(file));

                    // The path is joined with a backslash, so it is a Windows path.
                    // TransferHandler deletes this history file after a successful send.
                    response = new Tuple<string[], string>(new string[] { monitorHistoryFolder.FullName + "\\" + fileName }, payload);
                }
            }
            else
            {
                // The processed files gave no events, so nothing is lost with them.
                _aggFilesProcessed.ForEach(file => Delete(file));
                return response;
            }
            return response;
        }

        /// <summary>
        /// Reads the newest history file whose name starts with fileName and returns the largest
        /// "I" among its events. Each event is an object with one property, a class ID whose value
        /// holds the fields, and every such value is searched. On any error the value found so far
        /// is returned, which is 0 when nothing was read.
        /// </summary>
        private int GetEventInstance(DirectoryInfo directoryInfo, string fileName)
        {
            int returnValue = 0;
            try
            {
                List<JObject> oldEvents = GetOldMonitorEvent(directoryInfo, fileName);
                if (oldEvents != null)
                {
                    var result = oldEvents.Children();
                    foreach (JToken item in result ?? Enumerable.Empty<JToken>())
                    {
                        var oldevents = JObject.Parse(Convert.ToString(((JProperty)item).Value));
                        int max = Convert.ToInt32(oldevents.SelectTokens("I").Max());
                        if (max > returnValue)
                            returnValue = max;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Unable to GetEventInstance. \nException : {0}", ex));
            }
            return returnValue;
        }
        /// <summary>
        /// Picks the file with the latest write time among those named fileName followed by "_",
        /// reads its first line, decrypts it and parses it as a list of JSON objects. Returns null,
        /// after logging, if no such file exists or any step throws, including a missing folder.
        /// </summary>
        private List<JObject> GetOldMonitorEvent(DirectoryInfo directoryInfo, string fileName)
        {
            List<JObject> events = null;
            try
            {
                var fileInfos = directoryInfo.GetFiles()
                                        .Where(item => item.Name.StartsWith(fileName + "_"))
                                        .OrderByDescending(item => item.LastWriteTime).ToList();
                if (fileInfos != null && fileInfos.Count > 0)
                {
                    events = TouchpointAnalyticsClientJsonConverter.ParseJObjectList(CryptoUtils.DecryptString(FileSystemUtils.ReadLine(fileInfos.FirstOrDefault().FullName)));
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Unable to GetOldMonitorEvent. \nException : {0}", ex));
            }
            return events;
        }

        /// <summary>
        /// Adds a "unit" property built from Unit.CreateDefault to the given object, or to a new
        /// one when none is given. JObject.Add throws if the object already has a "unit" key.
        /// </summary>
        internal JObject CreateUnitEvent(JObject unitEventJObject = null)
        {
            if (unitEventJObject == null)
            {
                unitEventJObject = new JObject();
            }
            Unit unit = Unit.CreateDefault();
            unitEventJObject.Add("unit", JToken.FromObject(unit));

            return unitEventJObject;
        }

        /// <summary>
        /// Puts the items of every list in the dictionary, in its enumeration order, into one
        /// "events" array on eventData. As with JObject.Add, an existing "events" key makes this
        /// throw.
        /// </summary>
        internal JObject CreateEventData(JObject eventData, Dictionary<object, List<JObject>> dicJsonData)
        {
            List<JObject> Events = new List<JObject>();
            foreach (KeyValuePair<object, List<JObject>> kvp in dicJsonData)
            {
                Events.AddRange(kvp.Value);
            }
            eventData.Add("events", JToken.FromObject(Events));
            return eventData;

        }
        /// <summary>
        /// Builds one event per evaluation of each readable aggregate file, in file order. Each
        /// event is { classId: fields }, where the fields hold the group key data, the sample
        /// count, one value per attribute ID of every operation, "I", the group name under "1" and
        /// the timestamp "DT", with "ClassID" removed. Instance numbers count up from
        /// instanceValue, so with 4 and two evaluations the events get I 5 and 6.
        /// </summary>
        private List<JObject> CreateAggregatedEvents(int aggType, int instanceValue = 0)
        {
            int firstInstanceValue = instanceValue;
            string newClassID = string.Empty;
            ObjectCreator savedMonitor = null;
            JObject statementsJObject = null;
            List<JObject> aggregationEvent = new List<JObject>();

            foreach (string aggFileToProcess in _aggFilesToProcess ?? Enumerable.Empty<string>())
            {
                if (!File.Exists(aggFileToProcess))
                {
                    LOG.Warn(string.Format("No {0} Aggregated file found.", aggFileToProcess));
                    continue;
                }

                List<JObject> result = new List<JObject>();
                // Unreadable or missing files are skipped and left on disk. Only files that
                // were read are deleted, once the payload is built.
                dynamic monitor = MonitorKeeper.ReadMonitor(aggFileToProcess);

                if (monitor == null)
                {
                    LOG.Debug("Object is null. Value will not be considered.");
                    continue;
                }

                savedMonitor = new ObjectCreator(monitor);

                for (int evaluationCount = 0; evaluationCount < savedMonitor.NumberOfEvaluations; ++evaluationCount)
                {
                    statementsJObject = new JObject();
                    statementsJObject = savedMonitor.BindGroupKeyData(evaluationCount, statementsJObject);
                    statementsJObject = savedMonitor.BindSampleCountKeyData(evaluationCount, statementsJObject);

                    int numberOfStatistics = savedMonitor.GetNumberOfStatisticsForEvaluation(evaluationCount);

                    for (int statisticsNumber = 0; statisticsNumber < numberOfStatistics; statisticsNumber++)
                    {
                        int numberOfOperation = savedMonitor.GetNumberOfOperation(evaluationCount, statisticsNumber);
                        for (int operationCount = 0; operationCount < numberOfOperation; operationCount++)
                        {
                            string attributeId = savedMonitor.GetAttributeId(evaluationCount, statisticsNumber, operationCount);
                            var operationValue = savedMonitor.GetOperationValue(evaluationCount, statisticsNumber, operationCount);

                            // JObject.Add throws if the key is already present, such as when two
                            // operations share an attribute ID or one matches a key bound above.
                            // The exception is not caught here or in GetSerializedObjects, so no
                            // aggregate file is deleted.
                            statementsJObject.Add(attributeId, operationValue);
                        }
                    }

                    // UpdateJObjectValue overwrites any "I" or "1" that the bound data already
                    // set, so these fields carry the new number and the group name.
                    statementsJObject = UpdateJObjectValue("I", value: ++instanceValue, statementsJObject);
                    statementsJObject = UpdateJObjectValue("1", value: savedMonitor.MonitorGroupName, statementsJObject);

                    // With aggType Hour the timestamp comes per evaluation. With any other value,
                    // every evaluation shares the monitor's timestamp.
                    if (aggType.Equals((int)AggregationType.Hour))
                    {
                        statementsJObject = UpdateJObjectValue("DT", savedMonitor.BindTimeStampData(evaluationCount, statementsJObject), statementsJObject);
                    }
                    else
                    {
                        statementsJObject = UpdateJObjectValue("DT", savedMonitor.Timestamp, statementsJObject);
                    }
                    // The "ClassID" field is removed from the fields next, leaving the class only
                    // as the wrapping key.
                    newClassID = savedMonitor.GetEvaluationClassId(evaluationCount);

                    statementsJObject = RemoveJObjectKey("ClassID", statementsJObject);
                    result.Add(new JObject()
                    {
                        { newClassID, statementsJObject },
                    });
                }

                // newClassID is the class ID of the last evaluation in this file. It stays empty
                // when the file has no evaluations. The start index here continues after the
                // stored instance and the events collected so far.
                result = UpdateWindowsProcessMonitorAggData(newClassID, result, firstInstanceValue + aggregationEvent.Count);
                aggregationEvent.AddRange(result);
                // The file is deleted by GetSerializedObjects once the payload is built, so a
                // failure in a later file or step keeps it for the next run.
                _aggFilesProcessed.Add(aggFileToProcess);
            }
            return aggregationEvent;
        }

        /// <summary>
        /// Only class ID "7.43" is changed. The events of the file go through
        /// WindowsProcessMonitorFinalPayloadHelper, and each token it returns becomes a new {
        /// "7.43": fields } event numbered from startIndex + 1. Example: startIndex 10 and three
        /// returned tokens give I 11, 12 and 13. A null result from the helper gives an empty list,
        /// and any other class ID returns the list unchanged.
        /// </summary>
        private List<JObject> UpdateWindowsProcessMonitorAggData(string classID, List<JObject> aggEventJObject, int startIndex)
        {
            if (classID.Equals("7.43"))
            {
                List<JObject> result = new List<JObject>();
                List<JToken> addedResult = new WindowsProcessMonitorFinalPayloadHelper(aggEventJObject).GetFinalPayload();
                foreach (JToken item in addedResult ?? Enumerable.Empty<JToken>())
                {
                    var jObject = UpdateJObjectValue("I", value: ++startIndex, jObject: JObject.FromObject(item));
                    result.Add(new JObject()
                    {
                        { classID, jObject }
                    });
                }
                return result;
            }
            return aggEventJObject;
        }

        /// <summary>
        /// Overwrites key when it is present, otherwise adds it, so setting a key twice does not
        /// throw the way JObject.Add would. Returns the same object.
        /// </summary>
        private JObject UpdateJObjectValue(string key, object value, JObject jObject)
        {
            if (jObject[key] != null)
            {
                jObject[key] = JToken.FromObject(value);
            }
            else
            {
                jObject.Add(new JProperty(key, value));
            }
            return jObject;
        }

        /// <summary>
        /// Removes key if present. A missing key is no error.
        /// </summary>
        private JObject RemoveJObjectKey(string key, JObject jObject)
        {
            if (jObject[key] != null)
            {
                jObject.Remove(key);
            }
            return jObject;
        }

        private List<JObject> CreateMonitorGroupEvent(int instanceValue = 0)
        {
            List<JObject> monitorGroupEvent = null;
            if (instanceValue == 0)
                instanceValue++;
            var monitorGroupJObject = new JObject()
            {
                { "DT", monitorGroup.DateTime.ToString(TimeUtils.DATE_TIME_FORMAT) },
                { "V", monitorGroup.ClassVersion },
                { "1", monitorGroup.Description },
                { "2", monitorGroup.GroupVersion },
                { "3", monitorGroup.SamplePeriod },
                { "4", monitorGroup.AggregationPeriod },
                { "5", monitorGroup.SamplePointsMin },
                { "6", monitorGroup.TransferData },
                { "7", Convert.ToString(monitorGroup.TransferType) },
                { "8", Convert.ToString(monitorGroup.AggregationType) },
                { "I", instanceValue }
            };
            JObject monitorGroupData = new JObject();
            monitorGroupData.Add(monitorGroup.ClassID, JToken.FromObject(monitorGroupJObject));

            monitorGroupEvent = GetPrevMonitorGroupEvent();
            if (monitorGroupEvent != null && monitorGroupEvent.Count > 0)
            {
                foreach (var item in monitorGroupEvent)
                {
                    if (JToken.DeepEquals(item, monitorGroupData))
                        return null;
                }
            }
            monitorGroupEvent = new List<JObject>();
            monitorGroupEvent.Add(monitorGroupData);
            return monitorGroupEvent;
        }
        /// <summary>
        /// Returns the events of the newest history file whose name starts with "MonitorGroup_".
        /// Returns null if the history folder does not exist, there is no such file or reading
        /// fails. Errors here go to both the log and the Windows event log.
        /// </summary>
        private List<JObject> GetPrevMonitorGroupEvent()
        {
            List<JObject> events = null;
            try
            {
                string fileName = "MonitorGroup";
                var directory = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);

                if (directory.Exists)
                {
                    events = GetOldMonitorEvent(directory, fileName);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = $"Unable to GetPrevMonitorGroupEvent. \nException : {ex.Message}";
                LOG.Error(errorMsg);
                _logManager.LogWindowsEventError(errorMsg, WindowsEventCodes.RetrievePrevMonitorGroupEvent);
            }
            return events;
        }
        /// <summary>
        /// Both overloads serialize indented and leave out null properties. When serialization
        /// throws, they log and return an empty string.
        /// </summary>
        private string SerializeObject(JObject objToSerialize)
        {
            string serialized = string.Empty;
            try
            {
                serialized = JsonConvert.SerializeObject(objToSerialize, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                LOG.Error("Unable serialize object. Reason: " + ex.Message);
            }

            return serialized;
        }
        /// <summary>
        /// The overload that the list arguments bind to. GetSerializedObjects treats an empty
        /// result for the aggregated events as no payload.
        /// </summary>
        private string SerializeObject(object objToSerialize)
        {
            string serialized = string.Empty;
            try
            {
                serialized = JsonConvert.SerializeObject(objToSerialize, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                LOG.Error("Unable serialize object. Reason: " + ex.Message);
            }

            return serialized;
        }


        /// <summary>
        /// Deletes the file at the aggFileToDelete path
        /// </summary>
        /// <param name="aggFileToDelete"></param>
        /// <returns></returns>
        public bool Delete(string aggFileToDelete)
        {
            // Returns what IOHandler.DeleteFile returns, or false after logging when it throws.
            // TransferHandler relies on this to log a failed removal instead of throwing.
            try
            {
                return IOHandler.DeleteFile(aggFileToDelete);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to delete file [" + aggFileToDelete + "]. Reason: " + e.Message);
                return false;
            }
        }
    }
}
