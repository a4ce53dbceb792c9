using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// Which providers may upload from the on-change hooks: a permission per provider or data-class key
    /// (case ignored). A key without permission is not allowed.
    /// </summary>
    public class RunPermissionVerifier
    {
        private readonly Dictionary<string, bool> _permission;

        public RunPermissionVerifier(ConcurrentDictionary<string, bool> permission)
        {
            _permission = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in permission ?? new ConcurrentDictionary<string, bool>())
            {
                if (item.Key != null) _permission[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// True when the provider's key, or else its data class's key, is permitted.
        /// </summary>
        public bool IsProviderAllowedForRunSHConfig(string providerKey, string dataClassKey, ILog log)
        {
            bool allowed;
            if (!(providerKey != null && _permission.TryGetValue(providerKey, out allowed)) &&
                !(dataClassKey != null && _permission.TryGetValue(dataClassKey, out allowed)))
            {
                allowed = false;
            }
            log?.Debug($"Run permission of [{providerKey}][{dataClassKey}] :: {allowed}");
            return allowed;
        }
    }
}
