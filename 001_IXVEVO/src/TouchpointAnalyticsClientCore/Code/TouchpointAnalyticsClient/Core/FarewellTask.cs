/*
 * Sends a final DeviceConsent payload. Begin sets up logging, stops other client processes and
 * authenticates. It then builds a JSON payload holding the default unit and one event, saves it to
 * disk, uploads each cached DeviceConsent file and deletes the JSON Files folder. The payload
 * passes between steps through the static farewellPayload field, so CollectFarewellData must run
 * before SaveToDisk. Any exception stops the remaining steps and is logged as a warning.
 */
using Newtonsoft.Json.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.DeviceConsent;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core
{
    internal class FarewellTask
    {
        private const string DATACLASS_NAME = "DeviceConsent";
        /// <summary>
        /// Key under which the consent data class is placed inside the event object.
        /// </summary>
        private const string DATACLASS_ID = "7.51";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(FarewellTask));

        /// <summary>
        /// The same handler instance is used for authentication, saving and uploading.
        /// </summary>
        private static CloudUploaderHandler uploaderHandler = new CloudUploaderHandler();

        private static JObject farewellPayload;

        public static void Begin()
        {
            try
            {
                TaLogManagement.InitializeLog(false);
                CommandLineStandaloneTasks.KillOtherClientProcesses();

                ControlInterventionLevel controlInterventionLevel = uploaderHandler.Authenticate();
                // Any result other than NONE ends the task before a payload is built, saved or
                // uploaded.
                if (controlInterventionLevel != ControlInterventionLevel.NONE)
                {
                    LOG.Error($"Unable to authenticate Farewell payload, aborting. AuthResult: {controlInterventionLevel.ToString()}");
                    return;
                }

                CollectFarewellData();
                uploaderHandler.SaveToDisk(farewellPayload.ToString(), DATACLASS_NAME, isFarewellPayload: true);
                UploadFarewellData();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to upload farewell message: {ex.Message}");
            }
        }

        /// <summary>
        /// Generate payload.
        /// </summary>
        private static void CollectFarewellData()
        {
            FileVersioning.Instance.BeginTransaction();

            // Build unit object
            Unit unit = Unit.CreateDefault();
            // The resulting shape is {"unit": {...}, "events": [{"7.51": {...}}]}.
            JObject json = new JObject { ["unit"] = JObject.FromObject(unit) };

            JArray events = new JArray();
            // When no consent record loads, the single event is an empty object, so the events
            // array still has one element.
            events.Add(GetDeviceConsentDataClass());

            json["events"] = JArray.FromObject(events);
            json.ToString();
            farewellPayload = json;
        }

        /// <summary>
        /// Uploads the cached deviceconsent payloads and removes the cache folder.
        /// </summary>
        private static void UploadFarewellData()
        {
            String absoluteDir = TouchpointAnalyticsClientConstants.CommonDataFolderPath + "/JSON Files/";
            // Matches any top-level file whose name starts with "DeviceConsent".
            String[] files = Directory.GetFiles(absoluteDir, $"{DATACLASS_NAME}*", SearchOption.TopDirectoryOnly);

            foreach (String file in files)
            {
                // The latest Kinesis config is fetched again for each file. An exception here
                // escapes to Begin and skips the cleanup below.
                uploaderHandler.FarewellUpload(AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig(), new FileInfo(file));
            }


            // Cleanup
            try
            {
                // Deletes the folder with all of its contents, not only the DeviceConsent files. A
                // failure is only logged.
                Directory.Delete(TouchpointAnalyticsClientConstants.CommonDataFolderPath + "/JSON Files/", true);
            }
            catch (Exception e)
            {
                LOG.Warn($"Failed to clean up farewell message, duplicate data may be uploaded: {e.Message}");
            }
        }

        /// <summary>
        /// Build deviceconsent dataclass using last saved consent data.
        /// </summary>
        private static JObject GetDeviceConsentDataClass()
        {
            // Load may return null. That case gives an empty JSON object rather than an exception.
            ConsentRecord consentRecord = IXVEVO.TouchpointAnalyticsClient.Commons.Objects.ConsentRecord.Load();
            if (consentRecord != null)
            {
                DeviceConsentDataClass dataClass = new DeviceConsentDataClass(consentRecord);
                return new JObject { [DATACLASS_ID] = JObject.FromObject(dataClass) };
            }
            else
            {
                return new JObject();
            }
        }
    }
}
