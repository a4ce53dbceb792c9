/*
 * Runs one group of V2 monitors. A Normal group appends an encrypted JSON line per sample to a
 * per-monitor samples file, and at aggregation time turns those lines into one history record. An
 * Event group writes one record per sample straight away. Triggers are subscribed and started in
 * Begin and stopped in Stop. Every public operation takes the same lock, so trigger callbacks
 * arriving on other threads run one at a time. That lock also keeps a sample from being appended
 * while Aggregate is reading and deleting the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A V2 monitor group. A <see cref="MonitorGroupType.Normal"/> group samples its monitors on each
    /// sample trigger (one encrypted line per sample under <see cref="DataFolder"/>\&lt;monitor&gt;) and, on
    /// each aggregation trigger, gathers the samples taken since the last aggregation into one record of
    /// the monitor's history file (<see cref="HistoryFolder"/>\&lt;monitor&gt;.json) when there are at least
    /// <see cref="MinSamples"/> of them. An <see cref="MonitorGroupType.Event"/> group records one sample per
    /// event trigger.
    /// </summary>
    public class MonitorGroup
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorGroup));

        /// <summary>
        /// 10 × 1024 × 1024 bytes, passed as the size limit to each HistoryFile this group appends
        /// to.
        /// </summary>
        public const int MaxHistoryFileSize = 10485760;
        public const string SamplesFileName = "samples.dat";

        public static readonly string DataFolder = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "MonitorsV2");
        public static readonly string HistoryFolder = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "MonitorsV2");

        /// <summary>
        /// Shared by the Add methods, Begin, Stop and the three trigger actions, so the lists and
        /// the samples files are never touched concurrently.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<IMonitor> _monitors = new List<IMonitor>();
        private readonly List<Trigger> _sampleTriggers = new List<Trigger>();
        private readonly List<Trigger> _aggregationTriggers = new List<Trigger>();
        private readonly List<Trigger> _eventTriggers = new List<Trigger>();
        /// <summary>
        /// Guards Begin and Stop against repeats, so each handler is subscribed at most once per
        /// trigger.
        /// </summary>
        private bool _running;

        public MonitorGroup(string name, string version, MonitorGroupType type, AggregationType aggregation, TransferType transfer, int minSamples)
        {
            Name = name;
            Version = version;
            Type = type;
            Aggregation = aggregation;
            Transfer = transfer;
            MinSamples = minSamples;
        }

        public string Name { get; }
        public string Version { get; }
        public MonitorGroupType Type { get; }
        public AggregationType Aggregation { get; }
        public TransferType Transfer { get; }
        public int MinSamples { get; }

        public void AddMonitor(IMonitor monitor)
        {
            lock (_lock) _monitors.Add(monitor);
        }

        public void AddSampleTrigger(Trigger trigger)
        {
            lock (_lock) _sampleTriggers.Add(trigger);
        }

        public void AddAggregationTrigger(Trigger trigger)
        {
            lock (_lock) _aggregationTriggers.Add(trigger);
        }

        public void AddEventTrigger(Trigger trigger)
        {
            lock (_lock) _eventTriggers.Add(trigger);
        }

        /// <summary>
        /// Starts the group's triggers; a group already begun stays as it is.
        /// </summary>
        public void Begin()
        {
            lock (_lock)
            {
                if (_running)
                {
                    return;
                }
                // Handlers are attached before any trigger starts, so a trigger that fires right
                // after Start still has a subscriber.
                _sampleTriggers.ForEach(t => t.Fired += OnSampleTrigger);
                _aggregationTriggers.ForEach(t => t.Fired += OnAggregationTrigger);
                _eventTriggers.ForEach(t => t.Fired += OnEventTrigger);
                // Triggers added after Begin sit in the lists but are neither subscribed nor
                // started until the group is stopped and begun again.
                AllTriggers().ForEach(t => t.Start());
                _running = true;
                LOG.Info($"[MONITOR GROUP {Name}] begun with {_monitors.Count} monitor(s)");
            }
        }

        /// <summary>
        /// Stops the group's triggers; the samples taken so far stay for the next aggregation.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }
                // Triggers are stopped before the handlers are detached; the samples files stay on
                // disk, so Aggregate after the next Begin still picks them up.
                AllTriggers().ForEach(t => t.Stop());
                _sampleTriggers.ForEach(t => t.Fired -= OnSampleTrigger);
                _aggregationTriggers.ForEach(t => t.Fired -= OnAggregationTrigger);
                _eventTriggers.ForEach(t => t.Fired -= OnEventTrigger);
                _running = false;
                LOG.Info($"[MONITOR GROUP {Name}] stopped");
            }
        }

        /// <summary>
        /// Deletes the samples kept for the monitor <paramref name="providerName"/>.
        /// </summary>
        public void CleanDataFolder(string providerName)
        {
            lock (_lock)
            {
                // This is the same folder SamplesFile uses when providerName equals the monitor's
                // Name, so it discards any samples awaiting aggregation.
                var folder = new DirectoryInfo(Path.Combine(DataFolder, providerName));
                FileSystemUtils.DirectoryDelete(folder, true, true);
            }
        }

        /// <summary>
        /// Takes one sample of each monitor and keeps it until the next aggregation.
        /// </summary>
        public void Sample()
        {
            lock (_lock)
            {
                foreach (var monitor in _monitors)
                {
                    try
                    {
                        // A monitor that returns null just skips this round; an exception is
                        // logged and the remaining monitors are still sampled.
                        var sample = monitor.Sample();
                        if (sample == null)
                        {
                            continue;
                        }
                        // DT is the local sampling time; Aggregate parses the first line's DT back
                        // with TimeUtils.ParseDateTime, so both sides must use the same format.
                        var line = new JObject
                        {
                            ["DT"] = TimeUtils.FormatDateTime(DateTime.Now),
                            ["S"] = JToken.FromObject(sample)
                        };
                        // Aggregate reads this file back line by line and decrypts each line, so
                        // every write must produce exactly one encrypted JSON object per line.
                        FileSystemUtils.WriteLine(SamplesFile(monitor), line.ToString(Formatting.None), true, false, true);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"[MONITOR GROUP {Name}] Unable to sample {monitor.Name}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers each monitor's kept samples into one history record, when there are at least
        /// <see cref="MinSamples"/>; the samples are deleted either way.
        /// </summary>
        public void Aggregate()
        {
            lock (_lock)
            {
                foreach (var monitor in _monitors)
                {
                    try
                    {
                        var path = SamplesFile(monitor);
                        // If any line fails to decrypt or parse, ToList throws before DeleteFile.
                        // The file is then kept and the error logged, and the next aggregation
                        // reads it again.
                        var samples = FileSystemUtils.ReadLines(path)
                            .Where(line => !string.IsNullOrWhiteSpace(line))
                            .Select(line => JObject.Parse(CryptoUtils.DecryptString(line)))
                            .ToList();
                        // The file is deleted before the count check, so samples below MinSamples
                        // are discarded rather than carried over to the next window.
                        FileSystemUtils.DeleteFile(path);

                        // An empty file is never aggregated, even when MinSamples is 0 or
                        // negative. Example: MinSamples 3 with 2 lines logs "2 sample(s), at least
                        // 3 needed" and writes nothing.
                        if (samples.Count == 0 || samples.Count < MinSamples)
                        {
                            LOG.Info($"[MONITOR GROUP {Name}] {monitor.Name}: {samples.Count} sample(s), at least {MinSamples} needed; nothing aggregated");
                            continue;
                        }

                        // Only the first line's time sets the window start; the window end is the
                        // time of this aggregation, not the time of the last sample.
                        var first = TimeUtils.ParseDateTime((string)samples[0]["DT"], TimeUtils.DATE_TIME_FORMAT);
                        WriteRecord(monitor, AlignWindowStart(first), DateTime.Now, samples.Select(s => s["S"]));
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"[MONITOR GROUP {Name}] Unable to aggregate {monitor.Name}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Records one sample of each monitor at once.
        /// </summary>
        public void RecordEvent()
        {
            lock (_lock)
            {
                foreach (var monitor in _monitors)
                {
                    try
                    {
                        // Unlike Sample, nothing goes to the samples file. Each monitor's sample
                        // becomes a record at once with start and end both set to now, and
                        // MinSamples does not apply.
                        var sample = monitor.Sample();
                        if (sample == null)
                        {
                            continue;
                        }
                        var now = DateTime.Now;
                        WriteRecord(monitor, now, now, new[] { JToken.FromObject(sample) });
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"[MONITOR GROUP {Name}] Unable to record the event for {monitor.Name}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// The monitor's data-class key, from the monitor or from the attribute of its data class.
        /// </summary>
        public static string ClassIdOf(IMonitor monitor)
        {
            // A key that is null, empty or whitespace falls back to the attribute. Example:
            // DataClassKey " " with the data class marked [DataClassKey("7.50")] gives "7.50".
            // With no DataClassType or no attribute the result is null.
            if (!string.IsNullOrWhiteSpace(monitor.DataClassKey))
            {
                return monitor.DataClassKey;
            }
            return monitor.DataClassType?.GetCustomAttribute<Objects.Attributes.DataClassKey>()?.value;
        }

        public static string HistoryFilePath(IMonitor monitor)
        {
            // The file is named after the monitor's Name, not its data class.
            return Path.Combine(HistoryFolder, monitor.Name + ".json");
        }

        private void WriteRecord(IMonitor monitor, DateTime start, DateTime end, IEnumerable<JToken> samples)
        {
            // samplePoints counts the same sequence that fills samples, so the two always agree;
            // for RecordEvent the count is 1.
            var record = new JObject
            {
                ["monitorGroup"] = Name,
                ["version"] = Version,
                ["monitor"] = monitor.Name,
                ["dataClass"] = ClassIdOf(monitor),
                ["startTime"] = TimeUtils.FormatDateTime(start),
                ["endTime"] = TimeUtils.FormatDateTime(end),
                ["samplePoints"] = samples.Count(),
                ["samples"] = new JArray(samples)
            };
            // A new HistoryFile is made for each record and given the monitor's DataClassType and
            // the size limit; the append itself is left to HistoryFile.
            new HistoryFile(HistoryFilePath(monitor), monitor.DataClassType, monitor.Name, MaxHistoryFileSize).Append(record);
            LOG.Debug($"[MONITOR GROUP {Name}] {monitor.Name}: recorded {record["samplePoints"]} sample(s)");
        }

        private DateTime AlignWindowStart(DateTime first)
        {
            // The result keeps the sample's DateTimeKind and drops seconds below the boundary.
            // Example for a first sample at 10:47:12: Hour gives 10:00:00, HalfHour gives 10:30:00
            // and NotAligned keeps 10:47:12.
            switch (Aggregation)
            {
                case AggregationType.Hour:
                    return new DateTime(first.Year, first.Month, first.Day, first.Hour, 0, 0, first.Kind);
                case AggregationType.HalfHour:
                    // Minutes 0–29 map to :00 and minutes 30–59 map to :30; 10:29:59 becomes
                    // 10:00:00.
                    return new DateTime(first.Year, first.Month, first.Day, first.Hour, first.Minute < 30 ? 0 : 30, 0, first.Kind);
                default:
                    return first;
            }
        }

        private string SamplesFile(IMonitor monitor)
        {
            // Layout is DataFolder\<monitor name>\samples.dat, one folder per monitor, which
            // CleanDataFolder removes as a whole.
            return Path.Combine(DataFolder, monitor.Name, SamplesFileName);
        }

        private List<Trigger> AllTriggers()
        {
            // A new list is built each time, so Begin and Stop iterate over a snapshot that
            // includes every trigger kind.
            return _sampleTriggers.Concat(_aggregationTriggers).Concat(_eventTriggers).ToList();
        }

        /// <summary>
        /// Trigger callbacks only forward to the public operations, which take the lock themselves,
        /// so a callback blocks while another operation is running.
        /// </summary>
        private void OnSampleTrigger(object sender, EventArgs e)
        {
            Sample();
        }

        private void OnAggregationTrigger(object sender, EventArgs e)
        {
            Aggregate();
        }

        private void OnEventTrigger(object sender, EventArgs e)
        {
            RecordEvent();
        }
    }
}
