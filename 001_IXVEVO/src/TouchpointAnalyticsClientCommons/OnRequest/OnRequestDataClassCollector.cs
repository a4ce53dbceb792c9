using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest
{
    /// <summary>
    /// The records the providers collected in one run, by data-class key (case is ignored).
    /// </summary>
    public class OnRequestDataClassCollector
    {
        private readonly ConcurrentDictionary<string, List<DataClass>> _dataClasses =
            new ConcurrentDictionary<string, List<DataClass>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The records of a data class; null when none were collected.</summary>
        public IEnumerable<DataClass> this[string dataClassKey] =>
            dataClassKey != null && _dataClasses.TryGetValue(dataClassKey, out var list) ? list : null;

        public IEnumerable<string> Keys => _dataClasses.Keys;

        public void Add(string dataClassKey, IEnumerable<DataClass> dataClasses)
        {
            var list = _dataClasses.GetOrAdd(dataClassKey, k => new List<DataClass>());
            lock (list) list.AddRange((dataClasses ?? Enumerable.Empty<DataClass>()).Where(d => d != null));
        }
    }
}
