/*
 * Holds the configured on-request data classes in a case-insensitive dictionary, which only the
 * constructor writes. It also keeps a separate, locked set of the data-class keys of providers
 * marked as collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// The data classes that may be collected on request (by key, case ignored), and those collected so far.
    /// </summary>
    public class OnRequestDataClassesToCollect
    {
        private readonly Dictionary<string, OnRequestDataClassActionModel> _dataClasses;
        private readonly HashSet<string> _collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null map gives an empty set; keys that differ only in case, such as "Apps" and "apps",
        /// make the copying constructor throw ArgumentException.
        /// </summary>
        public OnRequestDataClassesToCollect(IDictionary<string, OnRequestDataClassActionModel> dataClasses)
        {
            _dataClasses = new Dictionary<string, OnRequestDataClassActionModel>(
                dataClasses ?? new Dictionary<string, OnRequestDataClassActionModel>(), StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<KeyValuePair<string, OnRequestDataClassActionModel>> GetKeyValuePairs()
        {
            // Returns a copied list, so callers can enumerate it apart from the dictionary.
            return _dataClasses.ToList();
        }

        public bool TryGetValue(string dataClassKey, out OnRequestDataClassActionModel value)
        {
            value = null;
            // A null key gives false instead of the ArgumentNullException the dictionary would
            // throw.
            return dataClassKey != null && _dataClasses.TryGetValue(dataClassKey, out value);
        }

        public void MarkedCollectd(Provider provider)
        {
            if (string.IsNullOrWhiteSpace(provider?.DataClassKey)) return;
            // Null providers and blank keys are ignored, and the lock keeps concurrent callers
            // from corrupting the set.
            lock (_collected) _collected.Add(provider.DataClassKey);
        }
    }
}
