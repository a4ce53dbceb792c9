using System.IO;
using System.Linq;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The updaters of the device information cached in the data folder.
    /// </summary>
    public static class CachedUpdater
    {
        /// <summary>
        /// Caches the device's serial number (BIOS, through WMI), encrypted, in DeviceSerial.dat.
        /// </summary>
        public class UpdateDeviceSerialHandler : IUpdateCachedInformation
        {
            private static readonly ILog LOG = LogManager.GetLogger(typeof(UpdateDeviceSerialHandler));

            public static readonly string FilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "DeviceSerial.dat");

            /// <summary>
            /// The serial number cached last; null when none is.
            /// </summary>
            public static string CachedSerialNumber => FileSystemUtils.ReadLineWithPermission(FilePath, false, true);

            public bool ProcessUpdate()
            {
                string serialNumber;
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    serialNumber = searcher.Get().Cast<ManagementBaseObject>().Select(bios => bios["SerialNumber"] as string).FirstOrDefault()?.Trim();
                }
                if (string.IsNullOrEmpty(serialNumber) || serialNumber == CachedSerialNumber)
                {
                    return false;
                }
                LOG.Debug("Device serial number changed, caching it");
                return FileSystemUtils.WriteLine(FilePath, serialNumber, false, false, true);
            }
        }
    }
}
