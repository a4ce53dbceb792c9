using System;
using System.Linq;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class WmiUtils
    {
        /// <summary>
        /// A property of the first instance of a WMI class, the class given as "namespace:class" (e.g.
        /// @"root\cimv2:Win32_BaseBoard"); the default of <typeparamref name="T"/> when there is no instance.
        /// </summary>
        public static T GetSingleWmiValue<T>(string wmiClassPath, string property)
        {
            int colon = wmiClassPath.LastIndexOf(':');
            string scope = colon < 0 ? @"root\cimv2" : wmiClassPath.Substring(0, colon);
            string wmiClass = colon < 0 ? wmiClassPath : wmiClassPath.Substring(colon + 1);
            using (var searcher = new ManagementObjectSearcher(scope, $"SELECT {property} FROM {wmiClass}"))
            using (var results = searcher.Get())
            {
                var first = results.Cast<ManagementBaseObject>().FirstOrDefault();
                object value = first?[property];
                return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
            }
        }
    }
}
