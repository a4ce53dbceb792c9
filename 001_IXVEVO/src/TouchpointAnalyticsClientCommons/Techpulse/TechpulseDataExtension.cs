using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse
{
    /// <summary>
    /// The device-management agent's data, read from the machine: who deployed the client and the device's tenant.
    /// </summary>
    public static class TechpulseDataExtension
    {
        private const string AgentKeyPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";

        /// <summary>
        /// True when the client's recorded deployers include "TPM".
        /// </summary>
        public static bool CheckDeployerIsTPM(this ITechpulseData self, ILog log)
        {
            try
            {
                string deployers = BaseTouchpointAnalyticsClientPropertiesIni.Deployers ?? string.Empty;
                log?.Debug($"Deployers :: {deployers}");
                return deployers.IndexOf("TPM", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                log?.Warn($"Unable to read the deployers :: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The agent's "TenantID" value; <paramref name="defaultValue"/> when there is none.
        /// </summary>
        public static string GetTenantID(this ITechpulseData self, ILog log, string defaultValue = null)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgentKeyPath))
                {
                    string tenantId = key?.GetValue("TenantID")?.ToString()?.Trim();
                    return string.IsNullOrEmpty(tenantId) ? defaultValue : tenantId;
                }
            }
            catch (Exception ex)
            {
                log?.Warn($"Unable to read the tenant ID :: {ex.Message}");
                return defaultValue;
            }
        }
    }
}
