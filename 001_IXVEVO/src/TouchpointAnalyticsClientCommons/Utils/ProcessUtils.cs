using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ProcessUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessUtils));

        /// <summary>
        /// The process that started this one; null when it is gone or cannot be found out.
        /// </summary>
        public static Process GetParentProcess()
        {
            try
            {
                return Process.GetProcessById(ParentProcessId(Process.GetCurrentProcess().Id));
            }
            catch (Exception ex)
            {
                LOG.Debug($"Unable to find the parent process :: {ex.Message}");
                return null;
            }
        }

        private static int ParentProcessId(int processId)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}"))
            {
                return Convert.ToInt32(searcher.Get().Cast<ManagementObject>().First()["ParentProcessId"]);
            }
        }
    }
}
