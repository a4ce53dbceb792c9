/*
 * Keeps a set of on-request data collectors keyed by name and turns their event registration on or
 * off together. AttachOrchestrator adds a collector once per name, and RegisterEvents and
 * UnRegisterEvents call the matching method on every attached collector. All three methods lock
 * the static _opsMutex, which every orchestrator instance shares. An exception from one collector
 * is logged without stopping the others.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Synchronization.Helper;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnRequest
{
    public class OnRequestDataCollectionOrchestrator
    {
        /// <summary>
        /// Static, so calls on different orchestrator instances also wait for each other.
        /// </summary>
        private static readonly object _opsMutex = new object();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnRequestDataCollectionOrchestrator));
        /// <summary>
        /// Collectors by Name, ignoring case, so 'Disk' and 'disk' are the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, IOnRequestDataCollection> _set
            = new ConcurrentDictionary<string, IOnRequestDataCollection>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _cTokenSource;
        private readonly SynchronizationHandler _monitor;

        /// <summary>
        /// Requires a token source. The monitor is built around the same static mutex that the
        /// methods lock on.
        /// </summary>
        public OnRequestDataCollectionOrchestrator(CancellationTokenSource cTokenSource)
        {
            _cTokenSource = cTokenSource
                ?? throw new ArgumentNullException($"parameter '{nameof(cTokenSource)}' can't be null");

            _monitor = new SynchronizationHandler(_opsMutex);
        }
        /// <summary>
        /// The first collector attached under a name wins; a later one with the same name is
        /// skipped, not swapped in. Null inputs and blank names are ignored with a debug log.
        /// </summary>
        public void AttachOrchestrator(IOnRequestDataCollection input)
        {
            lock (_opsMutex)
            {
                try
                {
                    if (input is null)
                    {
                        LOG.Debug("no valid executer found to attach");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(input.Name))
                    {
                        LOG.Debug($"{input?.GetType()?.Name} has no valid executer name found to attach");
                        return;
                    }

                    if (this._set.ContainsKey(input.Name))
                    {
                        LOG.Debug($"{input.Name} is already attached. Skipping....!!");
                        return;
                    }

                    this._set[input.Name] = input;
                    LOG.Debug($"Successfully able to atatch {input.Name}");
                    return;
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Error in AttachOrchestrator. Exception :: {ex.Message}");
                    return;
                }
            }
        }
        /// <summary>
        /// Calls RegisterEvents on every attached collector and logs each status; an empty set
        /// returns at once. Collectors attached later are not registered until this runs again.
        /// </summary>
        public void RegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    if (_set?.Count <= 0) return;

                    foreach (var tuple in _set)
                    {
                        try
                        {
                            if (tuple.Value is null)
                                continue;

                            var status = tuple.Value.RegisterEvents();
                            LOG.Info($"{tuple.Value.Name} RegisterEvents status :: {status}");
                        }
                        catch (Exception exInternal)
                        {
                            LOG.Warn($"Error while RegisterEvents for "
                                + $"{tuple.Value?.Name} executer. Exception :: {exInternal.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Error in RegisterEvents. Exception :: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Counterpart of RegisterEvents. Collectors stay in the set afterwards, so RegisterEvents
        /// can be called again later.
        /// </summary>
        public void UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                try
                {
                    if (_set?.Count <= 0) return;

                    foreach (var tuple in _set)
                    {
                        try
                        {
                            if (tuple.Value is null)
                                continue;

                            var status = tuple.Value.UnRegisterEvents();
                            LOG.Info($"{tuple.Value.Name} UnRegisterEvents status :: {status}");
                        }
                        catch (Exception exInternal)
                        {
                            LOG.Warn($"Error while UnRegisterEvents for "
                                + $"{tuple.Value?.Name} executer. Exception :: {exInternal.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Error in UnRegisterEvents. Exception :: {ex.Message}");
                }
            }
        }
    }
}
