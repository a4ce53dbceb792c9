using System;
using System.Diagnostics;
using System.Security.Principal;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class ElevatedProcessVerifier
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ElevatedProcessVerifier));

        /// <summary>
        /// True when the process runs with administrator rights: its account is the system account or an
        /// administrator. Only the current process's token can be read; for another process the answer is false.
        /// </summary>
        public static bool IsProcessElevated(Process process)
        {
            try
            {
                if (process == null || process.Id != Process.GetCurrentProcess().Id) return false;
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                LOG.Debug($"Unable to tell whether the process is elevated :: {ex.Message}");
                return false;
            }
        }
    }
}
