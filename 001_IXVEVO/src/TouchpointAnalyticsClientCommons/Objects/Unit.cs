using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The device ("unit") a collection file describes: it heads each file the client uploads.
    /// </summary>
    public class Unit
    {
        public string ClientId { get; set; }

        /// <summary>The client id under the name the service uses; not written into the files.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string TouchpointAnalyticsClientID => ClientId;

        public string ClientVersion { get; set; }

        public string SerialNumber { get; set; }

        public string OsVersion { get; set; }

        public bool Is64BitOperatingSystem { get; set; }

        public string TimeZone { get; set; }

        public string Deployers { get; set; }

        /// <summary>When the unit was described (UTC, <see cref="TimeUtils.DATE_TIME_FORMAT"/>).</summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// The unit as the client sees it now. The client id is made (a new GUID, kept in the properties INI
        /// file) the first time it is needed.
        /// </summary>
        public static Unit CreateDefault()
        {
            string clientId = BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID;
            if (string.IsNullOrWhiteSpace(clientId))
            {
                clientId = Guid.NewGuid().ToString();
                BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID = clientId;
            }
            return new Unit
            {
                ClientId = clientId,
                ClientVersion = Convert.ToString(TouchpointAnalyticsClientConstants.ApplicationVersion),
                SerialNumber = SystemInfoUtils.DeviceSerialNumber,
                OsVersion = Environment.OSVersion.VersionString,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                TimeZone = TimeZoneInfo.Local.Id,
                Deployers = BaseTouchpointAnalyticsClientPropertiesIni.Deployers,
                Timestamp = TimeUtils.FormatDateTime(DateTime.UtcNow)
            };
        }
    }
}
