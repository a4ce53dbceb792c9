using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Finds the product code the client is installed under, from the Windows uninstall records.
    /// </summary>
    public class MSIProductCode
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MSIProductCode));
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const int RETRY_DELAY_MS = 1000;

        /// <summary>
        /// The product code ("{...}") of the uninstall record named after the client; an empty string when there
        /// is none. A failing registry read is tried <paramref name="attempts"/> times in all.
        /// </summary>
        public string GetTaClientProductcodeOnExeStart(int attempts)
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    return FindProductCode(RegistryView.Registry64) ?? FindProductCode(RegistryView.Registry32) ?? string.Empty;
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to read the product code (attempt {attempt} of {attempts}) :: {ex.Message}");
                    if (attempt < attempts)
                    {
                        Thread.Sleep(RETRY_DELAY_MS);
                    }
                }
            }
            return string.Empty;
        }

        private static string FindProductCode(RegistryView view)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey uninstall = machine.OpenSubKey(UNINSTALL_KEY))
            {
                if (uninstall == null)
                {
                    return null;
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey product = uninstall.OpenSubKey(name))
                    {
                        if (TouchpointAnalyticsClientConstants.ApplicationName.Equals(product?.GetValue("DisplayName") as string, StringComparison.OrdinalIgnoreCase))
                        {
                            return name;
                        }
                    }
                }
            }
            return null;
        }
    }
}
