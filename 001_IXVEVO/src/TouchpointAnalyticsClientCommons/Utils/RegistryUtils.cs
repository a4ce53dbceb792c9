using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Opens a key for reading in the given view of a hive; null when the key does not exist.
        /// </summary>
        public static RegistryKey OpenRegistry(RegistryHive hive, RegistryView view, string subKey)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                return baseKey.OpenSubKey(subKey);
            }
        }
    }
}
