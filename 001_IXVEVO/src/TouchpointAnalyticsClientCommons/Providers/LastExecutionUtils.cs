/*
 * Keeps, per provider name, the UTC time of its last run and of its last state refresh, and says
 * whether each is due again. The constructor loads both maps once from the encrypted executions
 * file. ShouldExecute and ShouldRefresh check against the maps, and the Finished methods overwrite
 * entries in memory. Nothing reaches disk until SaveExecutedProviders is called. Both maps are
 * guarded by one lock, the Executions object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// When each provider last ran and last had its state refreshed, kept encrypted in
    /// <see cref="TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath"/>. A frequency is a number
    /// of hours ("24", "0.5") or a time span ("1.00:00:00"); a provider is due when that much time has passed
    /// since its last run (or it never ran).
    /// </summary>
    public class LastExecutionUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LastExecutionUtils));

        private sealed class Executions
        {
            /// <summary>
            /// Keyed case-insensitively, so "SystemProvider" and "systemprovider" share one entry.
            /// </summary>
            public Dictionary<string, DateTime> Runs { get; set; } = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, DateTime> Refreshes { get; set; } = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Executions _executions;

        public LastExecutionUtils()
        {
            _executions = Load();
        }

        /// <summary>The number of providers whose state was refreshed by this object.</summary>
        public int NrProvidersImpacted { get; private set; }

        public bool ShouldRefresh(string providerName, string refreshFrequency)
        {
            return IsDue(_executions.Refreshes, providerName, refreshFrequency);
        }

        public void FinishedProviderRefresh(Provider provider)
        {
            // Stamped with the current UTC time; a later ShouldRefresh for the same name measures
            // its frequency from this moment.
            lock (_executions) _executions.Refreshes[provider.Name] = DateTime.UtcNow;
            NrProvidersImpacted++;
        }

        public bool ShouldExecute(string providerName, string frequency)
        {
            return IsDue(_executions.Runs, providerName, frequency);
        }

        public void FinishedProviderRun(Provider provider)
        {
            FinishedProviderRun(provider, DateTime.UtcNow);
        }

        public void FinishedProviderRun(Provider provider, DateTime executedAt)
        {
            // Any earlier entry is replaced outright, even when executedAt is older than it.
            lock (_executions) _executions.Runs[provider.Name] = executedAt;
        }

        public DateTime? LastExecutionFromProvider(string providerName)
        {
            // Null means no run is recorded for that name, neither in the loaded file nor since.
            lock (_executions) return _executions.Runs.TryGetValue(providerName, out DateTime last) ? last : (DateTime?)null;
        }

        public void SaveExecutedProviders()
        {
            string json;
            // Only the serialization runs under the lock, so a concurrent Finished call cannot
            // change a map partway through it; encrypting and writing happen outside the lock.
            lock (_executions) json = JsonConvert.SerializeObject(_executions);
            FileVersioning.Instance.SetString(new FileInfo(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath), CryptoUtils.EncryptString(json));
        }

        public static TimeSpan ParseFrequency(string frequency)
        {
            // Numbers are tried first, with the invariant culture: "0.5" gives 30 minutes and "24"
            // gives 24 hours, whereas TimeSpan.Parse would read "24" as 24 days.
            if (double.TryParse(frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out double hours))
            {
                return TimeSpan.FromHours(hours);
            }
            // Otherwise a time span such as "1.00:00:00" (one day); text that fits neither form
            // makes TimeSpan.Parse throw, and the exception reaches the caller of ShouldExecute or
            // ShouldRefresh.
            return TimeSpan.Parse(frequency, CultureInfo.InvariantCulture);
        }

        private bool IsDue(Dictionary<string, DateTime> last, string providerName, string frequency)
        {
            DateTime lastTime;
            lock (_executions)
            {
                // A name with no entry is due without its frequency being parsed.
                if (!last.TryGetValue(providerName, out lastTime)) return true;
            }
            // Due once the elapsed time reaches the frequency: for a last run at 10:00 UTC with
            // frequency "0.5", it is due from 10:30. A zero or negative frequency is always due.
            return DateTime.UtcNow - lastTime >= ParseFrequency(frequency);
        }

        private static Executions Load()
        {
            try
            {
                string content = FileSystemUtils.ReadLineWithPermission(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, true, true);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    var loaded = JsonConvert.DeserializeObject<Executions>(content);
                    if (loaded != null)
                    {
                        // Copied into new dictionaries so lookups are case-insensitive whatever
                        // comparer deserialization used; a missing map becomes empty.
                        return new Executions
                        {
                            Runs = new Dictionary<string, DateTime>(loaded.Runs ?? new Dictionary<string, DateTime>(), StringComparer.OrdinalIgnoreCase),
                            Refreshes = new Dictionary<string, DateTime>(loaded.Refreshes ?? new Dictionary<string, DateTime>(), StringComparer.OrdinalIgnoreCase)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing falls through to empty maps, just as an
                // empty file does.
                LOG.Warn($"Provider executions unreadable, every provider is due :: {ex.Message}");
            }
            return new Executions();
        }
    }
}
