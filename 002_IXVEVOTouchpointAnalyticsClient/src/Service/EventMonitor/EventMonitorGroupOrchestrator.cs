/*
 * Builds event-monitor groups from configuration, then turns each group's subscriptions on or off
 * as provider permissions change. Load gets the IEventMonitorGroup subscribers from the loader.
 * LoadGroups then reads the monitor-group settings, makes one publisher per setting and pairs it
 * with the subscribers whose monitor model name matches, keeping each pair as an
 * EventMonitorProviderTask in _eventMonitorsTask. Notified is called by the provider config
 * resolver; it checks each task's data collectors against provider availability, adds or cancels
 * subscriptions, and records the state in ProviderStarted. Stop detaches all publisher hooks and
 * subscriptions under the same lock. Load has to run before Notified or Stop can act, since both
 * only walk _eventMonitorsTask.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    /// <summary>
    /// TA client orchestrator for event monitor groups
    /// </summary>
    internal class EventMonitorGroupOrchestrator : ISubscriber<ProviderConfigResolverPublisher>, IServiceMonitorOrchestrator
    {
        /// <summary>
        /// TA config tag for service module model
        /// </summary>
        private const string _configTag = "eventMonitorGroup-v3";

        /// <summary>
        /// Event publisher subscriber list
        /// </summary>
        private readonly List<IEventMonitorGroup> _subscribers;

        /// <summary>
        /// Provider type loader
        /// </summary>
        private readonly EventMonitorGroupLoader _loader;

        /// <summary>
        /// Map of provider and their monitor instance
        /// </summary>
        private readonly List<EventMonitorProviderTask> _eventMonitorsTask;

        /// <summary>
        /// Static instance of <see cref="ILog"/>
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventMonitorGroupOrchestrator));

        /// <summary>
        /// Operation statuc mutex
        /// </summary>
        private static readonly object _opsMutex = new object();

        public string Name => "EventMonitorGroupOrchestrator";

        /// <summary>
        /// Both lists start empty and are filled only by Load; the loader gets the same config tag
        /// as LoadGroups.
        /// </summary>
        public EventMonitorGroupOrchestrator()
        {
            _loader = new EventMonitorGroupLoader(_configTag);
            _subscribers = new List<IEventMonitorGroup>();
            _eventMonitorsTask = new List<EventMonitorProviderTask>();
        }

        /// <summary>
        /// Returns false only when the loader yields no subscribers. Otherwise it returns true even
        /// if no group could be built, and in that case _eventMonitorsTask keeps whatever it held
        /// before.
        /// </summary>
        public bool Load()
        {
            // A null result from the loader is treated the same as an empty one.
            var eventMonitorSubscriber = _loader.LoadProviders() ?? new List<IEventMonitorGroup>();
            if (eventMonitorSubscriber == null || eventMonitorSubscriber.Count() == 0)
            {
                LOG.Debug($"No subscribers found of type '{typeof(IEventMonitorGroup).Name}'");
                return false;
            }
            // Subscribers are appended, never replaced, so a second Load keeps both sets in
            // _subscribers.
            _subscribers.AddRange(eventMonitorSubscriber);
            // AddRange has to come before this call, because GetEventMonitorDataCollectionTask
            // searches _subscribers rather than the list passed here.
            if (LoadGroups(eventMonitorSubscriber, out List<EventMonitorProviderTask> eventMonitorTask))
            {
                // The old task list is replaced only when LoadGroups built at least one task.
                _eventMonitorsTask.Clear();
                _eventMonitorsTask.AddRange(eventMonitorTask);
            }
            return true;
        }

        /// <summary>
        /// Detaches every publisher's event hook and cancels every subscription, and clears the
        /// ProviderStarted flags, so a later Notified call adds the subscriptions again. It holds
        /// the lock of Notified, so the two do not interleave.
        /// </summary>
        public bool Stop()
        {
            // The lock covers the whole try/catch, including the early return and the catch.
            lock (_opsMutex)
            try
            {
                if (_eventMonitorsTask == null || _eventMonitorsTask.Count == 0)
                {
                    LOG.Debug($"No Event Monitor Task found..!!");
                    return true;
                }
                foreach (var eventMonitorsTask in _eventMonitorsTask)
                {
                    if (eventMonitorsTask != null && eventMonitorsTask.PublisherDataCollection != null)
                    {
                        // Publishers that are not EventMonitorPublisher are skipped, so their
                        // hooks and subscriptions stay as they were.
                        var deviceChangeEvent = eventMonitorsTask.PublisherDataCollection.GetPublisherChangeEvent() as EventMonitorPublisher;
                        if (deviceChangeEvent != null)
                        {
                            //Remove the event subscriber in the change publisher
                            deviceChangeEvent.UnRegisterEvent();
                            // Unlike the removal path in Notified, this loop calls neither
                            // DeleteSnapshotOnTaskCancel nor RunAfterSubscriptionRemoved.
                            foreach (var modelTask in eventMonitorsTask.MonitorDCTasks)
                            {
                                deviceChangeEvent.CancelSubscription(modelTask.Value.EventSubscriber);
                                modelTask.Value.ProviderStarted = false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception ends the loop at the task being processed, and the method returns
                // false; tasks not yet visited keep their subscriptions and ProviderStarted flags.
                LOG.Debug(string.Format("Error :: {0}", ex));
            }
            return false;
        }

        /// <summary>
        /// Reconciles each task's subscriptions with what the resolver allows, then reports
        /// OnCompleted once. It reports OnError instead when there are no tasks or when any step
        /// throws.
        /// </summary>
        public void Notified(IPublisher<ProviderConfigResolverPublisher> publisher)
        {
            lock (_opsMutex)
            {
                // A null publisher returns silently, without OnError or a log entry.
                if (publisher == null) { return; } //invalid search task. Cannot do anything.
                var resultPublisher = publisher as ProviderConfigResolverPublisher;
                if (resultPublisher != null)
                {
                    try
                    {
                        if (_eventMonitorsTask == null || _eventMonitorsTask.Count == 0)
                        {
                            // With no tasks, the resolver is told through OnError, so it never
                            // receives OnCompleted for this notification.
                            resultPublisher.OnError(this, new Exception("No Event Monitor Task found..!!"));
                            return;
                        }
                        // Availability is read once per notification and reused for every provider
                        // check in every task.
                        var providerAvailability = _loader.GetProvidersAvailableValue();
                        // A single builder is passed by ref to every permission check in this
                        // notification.
                        StringBuilder outText = null;
                        foreach (var eventMonitorsTask in _eventMonitorsTask)
                        {
                            if (eventMonitorsTask != null && eventMonitorsTask.PublisherDataCollection != null)
                            {
                                var deviceChangeEvent = eventMonitorsTask.PublisherDataCollection.GetPublisherChangeEvent() as EventMonitorPublisher;
                                if (deviceChangeEvent != null)
                                {
                                    // Permission is worked out for every provider in the task
                                    // first, so the hook decision below sees the whole group at
                                    // once.
                                    var isProviderAllowed = new ConcurrentDictionary<string, bool>();
                                    foreach (var item in eventMonitorsTask.MonitorDCTasks)
                                    {
                                        var isProviderAllowedToCollectData = resultPublisher.GetProviderAllowedToCollectData(item.Value.DataCollector, providerAvailability, ref outText);
                                        isProviderAllowed[item.Key] = isProviderAllowedToCollectData;
                                    }
                                    //Add the event subscriber in the change publisher
                                    if (isProviderAllowed.Values.Any(item => item))
                                    {
                                        // The hook stays registered while at least one provider in
                                        // the group may collect. For example, with two providers
                                        // where one is allowed and one is not, RegisterEvent is
                                        // called, and below only the allowed one is subscribed.
                                        deviceChangeEvent.RegisterEvent();
                                    }
                                    else
                                    {
                                        deviceChangeEvent.UnRegisterEvent();
                                    }
                                    foreach (var modelTask in eventMonitorsTask.MonitorDCTasks)
                                    {
                                        // Each key of MonitorDCTasks was written into
                                        // isProviderAllowed by the loop above, so this lookup uses
                                        // the same keys.
                                        if (isProviderAllowed[modelTask.Key])
                                        {
                                            // ProviderStarted keeps repeated notifications from
                                            // adding the same subscriber twice.
                                            if (!modelTask.Value.ProviderStarted)
                                            {
                                                deviceChangeEvent.AddSubscription(modelTask.Value.EventSubscriber);
                                                //Process is registered. So, run any action that needs to be executed before starting the process.
                                                var eventPublisherRunAfterSubscriptionAdded = deviceChangeEvent as IEventPublisherAfterSubscriptionAdded;
                                                if (eventPublisherRunAfterSubscriptionAdded != null)
                                                {
                                                    eventPublisherRunAfterSubscriptionAdded.RunAfterSubscriptionAdded();
                                                }
                                                // The flag is set only after the subscription and
                                                // its after-added action have run, so an exception
                                                // before this point leaves it false.
                                                modelTask.Value.ProviderStarted = true;
                                            }
                                        }
                                        else //not allowed to collect any data for the provider.
                                        {
                                            // The subscription is removed only if it was added
                                            // earlier; a provider that was never started is left
                                            // alone.
                                            if (modelTask.Value.ProviderStarted) //if the subscription was added, remove it
                                            {
                                                deviceChangeEvent.CancelSubscription(modelTask.Value.EventSubscriber);
                                                // Removal also deletes the snapshot kept for this
                                                // subscriber, which Stop does not do.
                                                deviceChangeEvent.DeleteSnapshotOnTaskCancel(modelTask.Value.EventSubscriber);
                                                var eventPublisherRunAfterSubscriptionRemoved = deviceChangeEvent as IEventPublisherAfterSubscriptionRemoved;
                                                if (eventPublisherRunAfterSubscriptionRemoved != null)
                                                {
                                                    //Process subscription removed. So, run any action after the process is removed.
                                                    eventPublisherRunAfterSubscriptionRemoved.RunAfterSubscriptionRemoved();
                                                }
                                                modelTask.Value.ProviderStarted = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Completion is reported once, after all tasks, not once per task.
                        resultPublisher.OnCompleted(this);
                    }
                    catch (Exception ex)
                    {
                        // An exception stops at the task being processed. Earlier tasks keep their
                        // new subscriptions and flags, and later tasks are not visited.
                        resultPublisher.OnError(this, ex);
                    }
                }
                else
                {
                    // Only ProviderConfigResolverPublisher notifications are handled; any other
                    // publisher is just logged.
                    LOG.Debug($"[{publisher?.Name}] is not type of '{typeof(ProviderConfigResolverPublisher).Name}'");
                }
            }
        }

        /// <summary>
        /// Returns true without doing anything; subscriptions are made only in Notified.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// Get the event monitor data collection task via instance.
        /// </summary>
        /// <param name="modeltype"></param>
        /// <param name="monitorDic"></param>
        /// <returns></returns>
        private bool GetEventMonitorDataCollectionTask(string modeltype, ref ConcurrentDictionary<string, EventMonitorDataCollectionTask> monitorDic)
        {
            // Always starts from a new dictionary, so the caller's earlier value is replaced even
            // when nothing matches.
            monitorDic = new ConcurrentDictionary<string, EventMonitorDataCollectionTask>();
            try
            {
                if (_subscribers != null && _subscribers.Count > 0)
                { 
                    foreach (var subscriber in _subscribers)
                    {
                        try
                        {
                            // Subscribers that return no monitor model are skipped without a log
                            // entry.
                            if (subscriber?.MonitorModel == null)
                            { 
                                // If the monitor model is null, then continue the loop. Some specific provider may implement event monitor but return no model to process.
                                continue;
                            }

                            // Names are compared case-insensitively through ToLower, and two null
                            // names count as equal.
                            if (subscriber.MonitorModel.Name?.ToLower() == modeltype?.ToLower())
                            {    
                                var providerName = string.Empty;
                                // Only a Subscriber supplies a provider name; any other
                                // implementation gets an empty name.
                                if (subscriber is Subscriber)
                                {
                                    providerName = (subscriber as Subscriber)?.Name ?? string.Empty;
                                }
                                // If the subscriber doesn't implement IHasDataclass, the cast
                                // yields null and reading DataClassKey throws. The inner catch
                                // logs that at Info and moves on to the next subscriber.
                                var monitorModel = new EventMonitorDataCollectionTask()
                                {
                                    DataCollector = new ProviderDataCollector(providerName.ToLower(), new DataClassKey((subscriber as IHasDataclass).DataClassKey)),
                                    EventSubscriber = subscriber
                                };

                                // Entries are keyed by the lower-cased provider name, so when two
                                // matching subscribers share a name, only the later one is kept.
                                monitorDic[monitorModel.DataCollector.Name] = monitorModel;
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Info(e.Message ?? "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(string.Format("Error :: {0}", ex));
            }
            return monitorDic?.Count > 0;
        }

        /// <summary>
        /// Create publisher based on the publisher type given and create tasks
        /// for DC and push the tasks
        /// </summary>
        /// <param name="subscriber"></param>
        /// <param name="eventMonitorTasks"></param>
        /// <returns></returns>
        private bool LoadGroups(IEnumerable<IEventMonitorGroup> subscriber, out List<EventMonitorProviderTask> eventMonitorTasks)
        {
            // The out list is always new, so a false return hands back an empty list.
            eventMonitorTasks = new List<EventMonitorProviderTask>();
            if (subscriber == null || subscriber.Count() == 0)
            {
                return false;
            }
            // Groups come from the configuration list under _configTag. The subscriber argument is
            // used only for the emptiness check above; matching uses _subscribers.
            var monitorGroups = TaConfigurationFile.Instance.ReadList<MonitorGroupSetting>(_configTag) ?? new List<MonitorGroupSetting>();
            foreach (var group in monitorGroups ?? Enumerable.Empty<MonitorGroupSetting>())
            {
                try
                {
                    LOG.Info($"Starting monitor group : {group.MonitorGroupName}");
                    var publishers = group.Publishers;
                    foreach (var publisher in publishers ?? Enumerable.Empty<MonitorSetting>())
                    {
                        // Each non-null setting gets its own publisher instance. For example, one
                        // MonitorSetting with three settings can yield up to three tasks, all of
                        // the same publisher type.
                        foreach (var setting in publisher.Setting)
                        {
                            if (setting == null)
                            {
                                continue;
                            }
                            ConcurrentDictionary<string, EventMonitorDataCollectionTask> monitorTasks = null;
                            EventMonitorPublisher eventPublisher = null;
                            try
                            {
                                // Only PnPDeviceChanged and Network build a publisher. Internet
                                // and every other type throw NotImplementedException, which the
                                // catch below logs at Debug, so only that setting is skipped.
                                switch (publisher.Type)
                                {
                                    case MonitorType.PnPDeviceChanged:
                                        eventPublisher = new PnPDeviceChangedPublisher(setting);
                                        break;
                                    case MonitorType.Network:
                                        eventPublisher = new NetworkChangedPublisher(setting, publisher.Type);
                                        break;
                                    case MonitorType.Internet:
                                        throw new NotImplementedException($"No monitor group implemented for : {publisher.Type}");
                                    default:
                                        throw new NotImplementedException($"No monitor group implemented for : {publisher.Type}");
                                }
                                // The task gets its publisher before any subscriber is matched,
                                // but it is kept only if the match below succeeds.
                                var eventMontitorTask = new EventMonitorProviderTask();
                                //Collect all model that needs to be monitered.
                                eventMontitorTask.PublisherDataCollection = new PublisherData(eventPublisher);
                                // If no subscriber's model matches setting.MonitorModel, the
                                // publisher is dropped without being registered as an on-change
                                // sender.
                                if (GetEventMonitorDataCollectionTask(setting.MonitorModel, ref monitorTasks))
                                {
                                    eventMontitorTask.MonitorDCTasks = monitorTasks;
                                    eventMonitorTasks.Add(eventMontitorTask);
                                    // The publisher is also an on-change sender of its subscribers' data class.
                                    OnChange.OnChangeEventRegistration.Instance.AttachNotificationSender(eventPublisher);
                                }
                            }
                            catch (Exception ex)
                            {
                                LOG.Debug(ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception outside a single setting, such as a null group, publisher or
                    // Setting list, skips the rest of that group. The message is logged as an
                    // error and written to the Windows event log as Information.
                    string desc = "Exception initiating monitor : " + group.MonitorGroupName + ".Cause " + ex.Message;
                    LOG.Error(desc);
                    EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.M365OS_Intialize_ConnectionMonitor);
                }
            }
            // True when any group, across all settings, produced at least one task.
            return eventMonitorTasks?.Count > 0;
        }
    }
}
