/*
 * Reads the device's BIOS serial number once through a WMI query and keeps it for the rest of the
 * process; a failed or empty read gives an empty string.
 */
using System;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Facts about the device read from the system (WMI).
    /// </summary>
    public static class SystemInfoUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SystemInfoUtils));
        /// <summary>
        /// Lazy runs ReadSerialNumber only on the first read of DeviceSerialNumber and keeps its
        /// result, even an empty one, so a failed read is never retried.
        /// </summary>
        private static readonly Lazy<string> _serialNumber = new Lazy<string>(ReadSerialNumber);

        /// <summary>
        /// The BIOS serial number of the device, trimmed; empty when it cannot be read.
        /// </summary>
        public static string DeviceSerialNumber => _serialNumber.Value;

        private static string ReadSerialNumber()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject bios in searcher.Get())
                    {
                        // Blank or missing serials are skipped, so the first BIOS instance with a
                        // real value wins.
                        string serial = bios["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read the device serial number :: {ex.Message}");
            }
            // Reached when the query throws or no instance has a serial.
            return string.Empty;
        }
    }
}
