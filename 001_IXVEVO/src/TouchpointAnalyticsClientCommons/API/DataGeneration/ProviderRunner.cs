/*
 * Collects provider data into upload files. It loads the loader's providers and builds one unit
 * object, changed by the optional transformer. It then runs the providers in parallel. For each
 * provider, RunProvider takes its new records, writes one JSON file, and may append the same
 * events to a history file. A provider that throws is logged and skipped, so the others still
 * yield files. When the loader appends the service's data, files found in the folder before the
 * run are added after the new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Runs the providers of a loader and writes what they collected into collection files, one per provider
    /// with new records, in the loader's <see cref="IProviderLoader.CollectedDataDir"/>:
    /// <c>{ "unit": {...}, "resourceId": "...", "events": [ { "&lt;data class key&gt;": {record} }, ... ] }</c>.
    /// </summary>
    public class ProviderRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderRunner));
        private readonly IProviderLoader _loader;

        public ProviderRunner(IProviderLoader loader)
        {
            _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        }

        public IUnitTransformer UnitTransformer { get; set; }

        /// <summary>How many providers collect at the same time.</summary>
        public int MaxConcurrentProviders { get; set; } = Environment.ProcessorCount;

        /// <summary>The largest size of a provider's history file, in bytes.</summary>
        public int MaxHistoryFileSize { get; set; } = 5 * 1024 * 1024;

        /// <summary>
        /// Collects and returns the files to upload: those written for the providers, and, when the loader
        /// appends the service's data, the files already waiting in the folder.
        /// </summary>
        public List<FileInfo> Run()
        {
            var files = new List<FileInfo>();
            var providers = _loader.LoadProviders() ?? new List<Provider>();
            LOG.Info($"Running {providers.Count} provider(s)");

            var unit = Unit.CreateDefault();
            UnitTransformer?.Transform(unit);
            var unitJson = JObject.FromObject(unit);
            var folder = _loader.CollectedDataDir;
            folder.Create();
            // Listed before any provider writes, so this run's own files are not counted as
            // waiting.
            var waiting = _loader.AppendServiceProviders ? folder.GetFiles("*.json").ToList() : new List<FileInfo>();

            // Null providers are skipped. A setting of zero or less becomes 1, so
            // MaxConcurrentProviders = 0 runs one provider at a time.
            Parallel.ForEach(providers.Where(p => p != null),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxConcurrentProviders) },
                provider =>
                {
                    try
                    {
                        var file = RunProvider(provider, unitJson, folder);
                        if (file != null)
                        {
                            // List<T> is not thread-safe, hence the lock. New files land in
                            // completion order.
                            lock (files) files.Add(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"Provider {provider} failed", ex);
                    }
                });

            // Keeps waiting files that still exist and are not already listed by full path.
            files.AddRange(waiting.Where(w => w.Exists && files.All(f => f.FullName != w.FullName)));
            LOG.Info($"{files.Count} collection file(s) to upload");
            return files;
        }

        private FileInfo RunProvider(Provider provider, JObject unitJson, DirectoryInfo folder)
        {
            var collector = new OnRequestDataClassCollector();
            // The state file is writable only when the loader allows both state writes and the dat
            // file.
            var state = new ProviderStateFile(provider.FindStateFileForProvider(), _loader.CanWriteInStateFile && _loader.ProcessDatFile);
            provider.CollectNewDataClasses(state, collector);

            // Only records under the provider's own data class key are taken. A missing key yields
            // no file.
            var records = collector[provider.DataClassKey]?.ToList() ?? new List<DataClass>();
            if (records.Count == 0)
            {
                LOG.Info($"Provider {provider} has no new data");
                return null;
            }

            // Each record is wrapped under the key. For example, key "cpu" with two records gives
            // [{"cpu":{..}},{"cpu":{..}}].
            var events = new JArray(records.Select(record => new JObject { [provider.DataClassKey] = JObject.FromObject(record) }));
            var payload = new JObject
            {
                ["unit"] = unitJson.DeepClone(),
                ["resourceId"] = provider.ResourceId,
                ["events"] = events
            };

            // The GUID keeps names distinct when one provider writes twice in the same time stamp.
            var file = new FileInfo(Path.Combine(folder.FullName,
                $"{provider.DataClassKey}_{provider.Name}_{TimeUtils.FormatDateTime(DateTime.UtcNow)}_{Guid.NewGuid():N}.json"));
            File.WriteAllText(file.FullName, payload.ToString(Formatting.None));
            LOG.Info($"Provider {provider} wrote {records.Count} record(s) to {file.Name}");

            if (_loader.ProcessHistoryFile)
            {
                // One history file per data class key. The whole events array is appended as a
                // single item, and the oldest items are dropped past MaxHistoryFileSize.
                new HistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, provider.DataClassKey + ".json"),
                    typeof(JObject), provider.Name, MaxHistoryFileSize).Append(events);
            }
            return file;
        }
    }
}
