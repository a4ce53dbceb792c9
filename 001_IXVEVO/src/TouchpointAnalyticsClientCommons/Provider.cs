using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.ServiceProviders;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A data provider plug-in: it collects the records of one data class (its <see cref="ProviderLogInfoUtils.DataClassKey"/>).
    /// Its state file keeps the hashes of the records it collected last, so that only new or changed records
    /// are handed on. Plug-ins are public classes with a public parameterless constructor.
    /// </summary>
    public abstract class Provider : ProviderLogInfoUtils
    {
        /// <summary>The cloud resource the provider's data belongs to (see ProviderExtension).</summary>
        public string ResourceId { get; set; }

        /// <summary>The part of the provider that the service runs periodically; none by default.</summary>
        public virtual IServiceModule ServiceModule => null;

        /// <summary>Collects the current records of the provider's data class.</summary>
        protected abstract IEnumerable<DataClass> CollectDataClasses();

        public virtual FileInfo FindStateFileForProvider()
        {
            return new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, GetType().FullName + ".dat"));
        }

        /// <summary>
        /// Forgets what was collected before, so the next collection hands on every record again.
        /// </summary>
        public virtual void RefreshState()
        {
            FileSystemUtils.DeleteFile(FindStateFileForProvider().FullName);
        }

        /// <summary>
        /// Adds to the collector the records that are not in the state, then keeps the current records' hashes
        /// in the state.
        /// </summary>
        public virtual void CollectNewDataClasses(ProviderStateFile state, OnRequestDataClassCollector collector)
        {
            var records = (CollectDataClasses() ?? Enumerable.Empty<DataClass>()).Where(d => d != null).ToList();
            var known = new HashSet<string>((state?.ReadFile() ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            var current = new List<string>();
            var fresh = new List<DataClass>();
            foreach (var record in records)
            {
                string hash = HashOf(record);
                current.Add(hash);
                if (!known.Contains(hash)) fresh.Add(record);
            }
            collector?.Add(DataClassKey, fresh);
            state?.WriteToFile(string.Join("\n", current));
        }

        // The collection time is left out, so that an unchanged record hashes the same on every run.
        private static string HashOf(DataClass record)
        {
            DateTime collected = record.DateTime;
            record.DateTime = default(DateTime);
            try
            {
                return CryptoUtils.HashWithSha512AndSalt(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)), new byte[0]);
            }
            finally
            {
                record.DateTime = collected;
            }
        }
    }
}
