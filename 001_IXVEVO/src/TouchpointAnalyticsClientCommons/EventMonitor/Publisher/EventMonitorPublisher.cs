using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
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
    /// As an on-change sender it also hands the changed data of its data class to the receivers of
    /// <see cref="SendNotification"/>.
    /// </summary>
    public abstract class EventMonitorPublisher : IOnChangeNotificationSender
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventMonitorPublisher));
        private static readonly object PublishLock = new object();

        public const int MaxHistoryFileSize = 10485760;
        public static readonly string SnapshotFolder = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "EventMonitor", "Snapshots");
        public static readonly string HistoryFolder = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "EventMonitor");
        public static readonly string OnChangeFolder = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "EventMonitor", "OnChange");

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

        /// <summary>
        /// Its name as an on-change sender: its kind and the monitor model it serves.
        /// </summary>
        public string Name => $"{GetType().Name}_{Setting?.MonitorModel}";

        /// <summary>
        /// The data class it sends on change: that of its first subscriber whose class carries a [DataClassKey];
        /// null while it has none.
        /// </summary>
        public Type DataClassType
        {
            get { lock (_lock) return _subscriptions.Select(s => s.GetType()).FirstOrDefault(t => t.GetDataClassKeyValue() != null); }
        }

        /// <summary>
        /// Raised after a change with the data files written for it: per changed subscriber of the
        /// <see cref="DataClassType"/>'s data class, its data as a <see cref="SenderMessageDataModel"/> (encrypted)
        /// in <see cref="OnChangeFolder"/>.
        /// </summary>
        public event OnChangeNotificationHandler SendNotification;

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

            string onChangeKey = DataClassType.GetDataClassKeyValue();
            var onChangeFiles = new List<FileInfo>();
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

                        string key = subscriber.GetType().GetDataClassKeyValue();
                        var onChangeFile = new FileInfo(Path.Combine(OnChangeFolder, $"{name}_{Guid.NewGuid():N}.dat"));
                        if (SendNotification != null && key != null && key == onChangeKey &&
                            onChangeFile.WriteLine(JsonConvert.SerializeObject(new SenderMessageDataModel { DataClassKey = key, Data = new List<JToken> { current } }), false, false, true))
                        {
                            onChangeFiles.Add(onChangeFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error($"[{GetType().Name}] [{name}] unable to publish the change", ex);
                    }
                }
            }
            if (onChangeFiles.Count > 0)
            {
                SendNotification?.Invoke(this, new OnChangeEventsArgs(onChangeFiles));
            }
        }
    }
}
