using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// The data classes the on-change trigger collects (by key, case ignored), and those it has collected:
    /// a data class collected here is skipped by the regular collection.
    /// </summary>
    public abstract class AbsOnChangeDataClassesToCollect
    {
        private readonly Dictionary<string, OnChangeTriggerDataClassModel> _dataClasses;
        private readonly HashSet<string> _collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected AbsOnChangeDataClassesToCollect(IDictionary<string, OnChangeTriggerDataClassModel> dataClasses)
        {
            _dataClasses = new Dictionary<string, OnChangeTriggerDataClassModel>(
                dataClasses ?? new Dictionary<string, OnChangeTriggerDataClassModel>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The name of the set; also the sender name of its collections.</summary>
        public abstract string Name { get; }

        public bool TryGetValue(string dataClassKey, ref OnChangeTriggerDataClassModel value)
        {
            if (dataClassKey != null && _dataClasses.TryGetValue(dataClassKey, out var model))
            {
                value = model;
                return true;
            }
            return false;
        }

        public void MarkedCollectd(Provider provider)
        {
            if (string.IsNullOrWhiteSpace(provider?.DataClassKey)) return;
            lock (_collected) _collected.Add(provider.DataClassKey);
        }

        public IEnumerable<string> ProviderSkipToCollectData
        {
            get
            {
                lock (_collected) return new HashSet<string>(_collected, StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
