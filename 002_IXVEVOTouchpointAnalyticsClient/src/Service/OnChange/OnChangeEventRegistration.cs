/*
 * Keeps one process-wide registry that connects notification senders' SendNotification events to
 * the ReceiveNotification method of the shared OnChangeExecuter instance. Attaching a sender
 * builds and stores, under its name, the reflected event and a delegate bound to the executer, but
 * it does not subscribe anything. Registering adds that delegate to the sender's event, and
 * unregistering removes it. An EventRegistered flag on each entry stops a delegate from being
 * added or removed twice. Every public operation runs under one static lock, and the bulk methods
 * call the single-sender methods while still holding it, which works because Monitor locks are
 * reentrant.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnChange
{
    /// <summary>
    /// OnChange Event Registration - only responsible for registering and unregistering of available notification sender's with
    /// <see cref="OnChangeExecuter"/>
    /// Register and unregister call always looked with <see cref="_opsMutex"/> to make sure no register action happens when unregister action on the way.
    /// </summary>
    public sealed class OnChangeEventRegistration
    {
        /// <summary>
        /// Private so the only instance comes from Instance; it captures the executer once, so
        /// every delegate built later targets the same object.
        /// </summary>
        private OnChangeEventRegistration()
        {
            _executerInstance = OnChangeExecuter.Instance;
            // OrdinalIgnoreCase makes sender names case-insensitive keys, so senders named "Alpha"
            // and "ALPHA" share one entry and the second attach is skipped as already present.
            _onChangeEventsSet = new ConcurrentDictionary<string, OnChangeEventHandlerModel>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared by the singleton getter and by every attach, register and unregister method, so
        /// none of these operations interleave with another.
        /// </summary>
        private static readonly object _opsMutex = new object();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnChangeEventRegistration));
        private static OnChangeEventRegistration _instance = null;

        /// <summary>
        /// Instance of OnChangeEventRegistration
        /// </summary>
        public static OnChangeEventRegistration Instance
        {
            get
            {
                // The outer test avoids taking the lock on every read once the instance exists.
                // The inner test stops two threads that both saw null from each constructing an
                // instance.
                if (_instance == null)
                {
                    lock (_opsMutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new OnChangeEventRegistration();
                        }
                    }
                }
                return _instance;
            }
        }

        private readonly OnChangeExecuter _executerInstance;
        private readonly ConcurrentDictionary<string, OnChangeEventHandlerModel> _onChangeEventsSet;

        /// <summary>
        /// List of Event Handler - meant for reference purpose only
        /// </summary>
        public ConcurrentDictionary<string, OnChangeEventHandlerModel> GetOnChangeEventHandlerSet
        {
            get
            {
                lock (_opsMutex)
                {
                    // Returns the live dictionary itself, so callers see later changes to it. The
                    // fallback would only apply if the field were null, which the constructor
                    // prevents.
                    return _onChangeEventsSet ?? new ConcurrentDictionary<string, OnChangeEventHandlerModel>();
                }
            }
        }

        /// <summary>
        /// Attach provided notification sender
        /// </summary>
        /// <param name="sender"></param>
        public void AttachNotificationSender(IOnChangeNotificationSender sender)
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG?.Info("Register notification called for '" + sender?.Name + "'");

                    // A null sender or a blank name is logged and ignored, since the name is the
                    // dictionary key.
                    if (string.IsNullOrWhiteSpace(sender?.Name))
                    {
                        LOG?.Info("No valid provider found to register '" + sender?.Name + "'");
                        return;
                    }

                    // Attach never replaces an existing entry: the first sender attached under a
                    // name keeps it, even if a different object later uses the same name.
                    if (_onChangeEventsSet.ContainsKey(sender.Name))
                    {
                        LOG?.Info("'" + sender?.Name + "' already register skipping....!!");
                        return;
                    }

                    //subscribe to the parameter's ValueChanged event
                    //to implement that, first get the type and Event
                    EventInfo evt = sender.GetType().GetEvent("SendNotification");

                    //next, get the type of the event's handler
                    //remember, every event has a delegate (A.K.A. callback)
                    Type evtHandlerType = evt.EventHandlerType;

                    //get a MethodInfo for this object's handler
                    MethodInfo methodInfo = _executerInstance.GetType().GetMethods()?.Where(item => item.Name.ToLower() == "ReceiveNotification".ToLower())?.FirstOrDefault();

                    // Picks the first public method of the executer whose name matches
                    // ReceiveNotification ignoring case. When none exists, the sender is left
                    // unattached and nothing is logged.
                    if (methodInfo == null)
                    {
                        return;
                    }

                    //in the next line, Covnert the MehtodInfo to a Delegate which represents the handler
                    //remember, a handler in C# is syntactical sugar for delegate
                    //now that we have a callback mechanism, we can subscribe to the event
                    Delegate handler = Delegate.CreateDelegate(evtHandlerType,
                        _executerInstance, methodInfo);

                    // Nothing is subscribed yet: the model only stores the event, the delegate
                    // bound to the executer and the sender, and EventRegistered is not set here.
                    // RegisterNotificationSender performs the actual AddEventHandler. Target and
                    // Sender hold the same object.
                    var model = new OnChangeEventHandlerModel()
                    {
                        Target = sender,
                        Handler = handler,
                        EventInfo = evt,
                        Sender = sender
                    };

                    _onChangeEventsSet[sender.Name] = model;
                    return;
                }
                catch (Exception ex)
                {
                    // Reflection failures end up here. A sender type without a public
                    // SendNotification event makes GetEvent return null, so the next access
                    // throws; a ReceiveNotification signature that does not match the event's
                    // delegate type makes CreateDelegate throw. In either case nothing is stored
                    // and the caller gets no exception.
                    LOG.Warn("Error in RegisterNotificationSender :: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Register single notification sender
        /// </summary>
        /// <param name="sender"></param>
        public void RegisterNotificationSender(IOnChangeNotificationSender sender)
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG?.Info("Starting ==== RegisterNotificationSender ====");
                    LOG?.Info("Register notification called for '" + sender?.Name + "'");

                    if (string.IsNullOrWhiteSpace(sender?.Name))
                    {
                        LOG.Debug("Skipping, Registration No value name found");
                        return;
                    }

                    // Only senders that were attached earlier can be registered. The lookup goes
                    // by name, so the stored Target is the object that gets subscribed, which is
                    // not necessarily the object passed in.
                    var found = _onChangeEventsSet.TryGetValue(sender.Name, out OnChangeEventHandlerModel ochm);

                    if (!found)
                    {
                        LOG.Debug("Skipping, Registration no valid OnChangeEventHandler found to register");
                        return;
                    }

                    if (ochm == null)
                    {
                        LOG.Debug("Skipping, Registration OnChangeEventHandler is null");
                        return;
                    }

                    // The flag prevents adding the same delegate twice, which would make the
                    // executer receive each notification twice.
                    if (ochm.EventRegistered)
                    {
                        LOG.Debug("Skipping, Registration OnChangeEventHandler for '" + sender.Name + "', as it already registered");
                        return;
                    }

                    // Subscribes the executer's ReceiveNotification delegate to the stored
                    // sender's SendNotification event through reflection.
                    ochm.EventInfo.AddEventHandler(ochm.Target, ochm.Handler);

                    // Set only after AddEventHandler succeeds, so if adding throws, the flag stays
                    // unset and a later call can retry.
                    ochm.EventRegistered = true;

                    _onChangeEventsSet[sender.Name] = ochm;

                    LOG.Info(sender.Name+" added message Nottification successfully"); 
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in RegisterNotificationSender :: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Register all the notification sender
        /// </summary>
        public void RegisterAllNotificationSender()
        {
            // The lock is held for the whole pass, and each RegisterNotificationSender call
            // re-enters it on the same thread.
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug("Start ==== RegisterAllNotificationSender ====");

                    // Enumerating a ConcurrentDictionary does not throw when entries are written
                    // during the loop, so the write-back inside RegisterNotificationSender is
                    // allowed.
                    foreach (var kp in _onChangeEventsSet ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, OnChangeEventHandlerModel>>())
                    {
                        // An exception thrown for one entry is logged together with its key, and
                        // the loop moves on to the next entry.
                        try
                        {
                            if (string.IsNullOrWhiteSpace(kp.Key))
                            {
                                LOG.Debug("Skipping, Registration No value name found");
                                return;
                            }

                            var found = _onChangeEventsSet.TryGetValue(kp.Key, out OnChangeEventHandlerModel ochm);

                            if (!found)
                            {
                                LOG.Debug("Skipping, Registration no valid OnChangeEventHandler found to register");
                                return;
                            }

                            if (ochm == null)
                            {
                                LOG.Debug("Skipping, Registration OnChangeEventHandler is null");
                                return;
                            }

                            // Registers through the stored sender; entries that are already
                            // registered are skipped inside that method.
                            RegisterNotificationSender(ochm.Sender);
                        }
                        catch (Exception exp)
                        {
                            LOG.Warn("Error in " + kp.Key + ". Execption :: "+ exp.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in RegisterNotificationSender :: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// UnRegister Single Notification Sender
        /// </summary>
        /// <param name="onChangeProvider"></param>
        public void UnRegisterNotificationSender(IOnChangeNotificationSender onChangeProvider)
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug("Start ===== UnRegisterNotificationSender =====");
                    LOG.Debug("Start UnRegister of '" + onChangeProvider?.Name + "' provider");

                    if (string.IsNullOrWhiteSpace(onChangeProvider?.Name))
                    {
                        LOG.Debug("Skip UnRegister of '" + onChangeProvider?.Name + "' name found");
                        return;
                    }

                    // Unregistering also resolves the entry by name, case-insensitively, and acts
                    // on the Target stored at attach time.
                    var found = _onChangeEventsSet.TryGetValue(onChangeProvider.Name, out OnChangeEventHandlerModel ochm);

                    if (!found)
                    {
                        LOG.Debug("Skip UnRegister of '" + onChangeProvider.Name + "' as no event handler data mapped");
                        return;
                    }

                    if (ochm == null)
                    {
                        LOG.Debug("Skip UnRegister of '" + onChangeProvider.Name + "' as no event handler found");
                        return;
                    }

                    // Entries that were never subscribed are skipped, so RemoveEventHandler runs
                    // only for delegates that RegisterNotificationSender actually added.
                    if (!ochm.EventRegistered)
                    {
                        LOG.Debug("Skip UnRegister of '" + onChangeProvider.Name + "' as event is not registered");
                        return;
                    }

                    // Detaches the executer's delegate from the stored Target. The entry stays in
                    // the dictionary, so the sender can be registered again without being attached
                    // anew.
                    ochm.EventInfo?.RemoveEventHandler(ochm.Target, ochm.Handler);
                    ochm.EventRegistered = false;

                    _onChangeEventsSet[onChangeProvider.Name] = ochm;

                    LOG.Info("'" + onChangeProvider.Name + "' removing event");
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error in UnRegisterNotificationSender :: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// UnRegister all the added sender
        /// </summary>
        public void UnRegisterAllNotificationSender()
        {
            // Mirrors RegisterAllNotificationSender: same lock, same reentrant calls, and every
            // entry stays attached after being unregistered.
            lock (_opsMutex)
            {
                try
                {
                    LOG.Debug("Start ===== UnRegisterAllNotificationSender =====");

                    foreach (var kp in _onChangeEventsSet ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, OnChangeEventHandlerModel>>())
                    {
                        try
                        {
                            LOG.Debug("Start UnRegister of '" + kp.Key + "' event handler");

                            if (string.IsNullOrWhiteSpace(kp.Key))
                            {
                                LOG.Debug("Skip UnRegister of '" + kp.Key + "' as no valid event handler name found");
                                return;
                            }

                            var found = _onChangeEventsSet.TryGetValue(kp.Key, out OnChangeEventHandlerModel ochm);

                            if (!found)
                            {
                                LOG.Debug("Skip UnRegister of '" + kp.Key + "' as no event handler mapped");
                                return;
                            }

                            if (ochm == null)
                            {
                                LOG.Debug("Skip UnRegister of '" + kp.Key + "' as no event handler found");
                                return;
                            }

                            // Only entries whose EventRegistered flag is set are actually
                            // detached; the rest are logged and skipped inside
                            // UnRegisterNotificationSender.
                            UnRegisterNotificationSender(ochm.Sender);
                        }
                        catch (Exception exp)
                        {
                            LOG.Warn("Error in " + kp.Key + ". Execption :: " + exp.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from setting up the loop itself; failures for individual
                    // entries are handled by the inner catch.
                    LOG.Warn("Error in UnRegisterNotificationSender :: " + ex.Message);
                }
            }
        }

    }
}
