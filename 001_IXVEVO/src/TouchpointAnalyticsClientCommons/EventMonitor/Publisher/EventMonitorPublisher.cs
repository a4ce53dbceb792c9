using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    /// <summary>
    /// Watches one kind of system change while its event is registered, and on each change asks every
    /// subscriber for its data. Data that differs from the subscriber's last snapshot
    /// (<see cref="SnapshotFolder"/>\&lt;subscriber&gt;.dat, encrypted) becomes its new snapshot and is recorded
    /// in the subscriber's history file (<see cref="HistoryFolder"/>\&lt;subscriber&gt;.json).
    /// </summary>
    public abstract class EventMonitorPublisher
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventMonitorPublisher));
        private static readonly object PublishLock = new object();

        public const int MaxHistoryFileSize = 10485760;
        public static readonly string SnapshotFolder = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "EventMonitor", "Snapshots");
        public static readonly string HistoryFolder = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "EventMonitor");

        private readonly object _lock = new object();
        private readonly List<IEventMonitorGroup> _subscriptions = new List<IEventMonitorGroup>();
        private bool _registered;

        protected EventMonitorPublisher(PublisherSetting setting, MonitorType type)
        {
            Setting = setting;
            Type = type;
        }

        public PublisherSetting Setting { get; }

        public MonitorType Type { get; }

        public bool IsRegistered
        {
            get { lock (_lock) return _registered; }
        }

        /// <summary>
        /// Starts watching the change. When the system cannot give the change event, the failure is
        /// logged and the publisher stays unregistered (the next call tries again).
        /// </summary>
        public void RegisterEvent()
        {
            lock (_lock)
            {
                if (_registered)
                {
                    return;
                }
                try
                {
                    Register();
                    _registered = true;
                    LOG.Info($"[{GetType().Name}] watching {Type} changes");
                }
                catch (Exception ex)
                {
                    LOG.Warn($"[{GetType().Name}] unable to watch {Type} changes :: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        public void UnRegisterEvent()
        {
            lock (_lock)
            {
                if (!_registered)
                {
                    return;
                }
                try
                {
                    UnRegister();
                    LOG.Info($"[{GetType().Name}] no longer watching {Type} changes");
                }
                catch (Exception ex)
                {
                    LOG.Warn($"[{GetType().Name}] unable to stop watching {Type} changes :: {ex.Message}");
                }
                _registered = false;
            }
        }

        public void AddSubscription(IEventMonitorGroup subscriber)
        {
            lock (_lock)
            {
                if (subscriber != null && !_subscriptions.Contains(subscriber))
                {
                    _subscriptions.Add(subscriber);
                }
            }
        }

        public void CancelSubscription(IEventMonitorGroup subscriber)
        {
            lock (_lock)
            {
                _subscriptions.Remove(subscriber);
            }
        }

        public void DeleteSnapshotOnTaskCancel(IEventMonitorGroup subscriber)
        {
            lock (PublishLock)
            {
                FileSystemUtils.DeleteFile(SnapshotPath(subscriber));
            }
        }

        public static string SubscriberName(IEventMonitorGroup subscriber)
        {
            return (subscriber as Subscriber)?.Name ?? subscriber.GetType().Name;
        }

        public static string SnapshotPath(IEventMonitorGroup subscriber)
        {
            return Path.Combine(SnapshotFolder, SubscriberName(subscriber) + ".dat");
        }

        public static string HistoryPath(IEventMonitorGroup subscriber)
        {
            return Path.Combine(HistoryFolder, SubscriberName(subscriber) + ".json");
        }

        /// <summary>
        /// Hooks the system change event; throws when the system cannot give it.
        /// </summary>
        protected abstract void Register();

        protected abstract void UnRegister();

        /// <summary>
        /// Publishes on a pool thread, so the system's event thread is not held.
        /// </summary>
        protected void PublishInBackground()
        {
            Task.Run(() => Publish());
        }

        /// <summary>
        /// Asks each subscriber for its data and records the data that changed since its snapshot.
        /// </summary>
        public void Publish()
        {
            IEventMonitorGroup[] subscribers;
            lock (_lock)
            {
                subscribers = _subscriptions.ToArray();
            }

            lock (PublishLock)
            {
                foreach (var subscriber in subscribers)
                {
                    var name = SubscriberName(subscriber);
                    try
                    {
                        var data = subscriber.CollectData();
                        if (data == null)
                        {
                            continue;
                        }
                        var current = JToken.FromObject(data);
                        var snapshotPath = SnapshotPath(subscriber);
                        var previous = FileSystemUtils.ReadLineWithPermission(snapshotPath, true, true);
                        if (!string.IsNullOrWhiteSpace(previous) && JToken.DeepEquals(JToken.Parse(previous), current))
                        {
                            LOG.Debug($"[{GetType().Name}] [{name}] unchanged");
                            continue;
                        }

                        FileSystemUtils.WriteLine(snapshotPath, current.ToString(Formatting.None), false, false, true);
                        var record = new JObject
                        {
                            ["publisher"] = Type.ToString(),
                            ["monitorModel"] = subscriber.MonitorModel?.Name,
                            ["dataClass"] = (subscriber as IHasDataclass)?.DataClassKey,
                            ["DT"] = TimeUtils.FormatDateTime(DateTime.Now),
                            ["data"] = current
                        };
                        new HistoryFile(HistoryPath(subscriber), data.GetType(), name, MaxHistoryFileSize).Append(record);
                        LOG.Info($"[{GetType().Name}] [{name}] change recorded");
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"[{GetType().Name}] [{name}] unable to publish the change", ex);
                    }
                }
            }
        }
    }
}
