/*
 * Builds a map from subscriber ID to an availability flag out of monitor group settings, and finds
 * and creates event monitor group implementations from assemblies. GetProvidersAvailableValue
 * walks each group's publishers, each publisher's settings and each setting's allowed subscribers,
 * and gives every listed subscriber that setting's Available value. LoadAssembliesFromDll scans
 * the exported types of one DLL. LoadProviders hands the loading to the base class routine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    public sealed class EventMonitorGroupLoader : DynamicTypeLoader<IEventMonitorGroup>
    {
        /// <summary>
        /// Configuration key under which GetProvidersAvailableValue reads the list of monitor group
        /// settings; the constructor sets it once.
        /// </summary>
        private readonly string _configTag = String.Empty;
        public EventMonitorGroupLoader(string configTag)
        {
            _configTag = configTag;
        }

        /// <summary>
        /// Returns an empty map when the tag has no settings. Null groups, publishers and settings
        /// are skipped at every level, and so are blank subscriber IDs.
        /// </summary>
        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            var idValues = new ConcurrentDictionary<string, bool>();

            var monitorGrpSettings = _taConfig.Value.ReadList<MonitorGroupSetting>(_configTag) ?? new List<MonitorGroupSetting>();
            if (monitorGrpSettings == null || monitorGrpSettings.Count == 0)
            {
                return idValues;
            }

            foreach (var monitorGrpSetting in monitorGrpSettings)
            {
                if (monitorGrpSetting != null)
                {
                    var monitorSettings = monitorGrpSetting.Publishers;
                    if (monitorSettings != null && monitorSettings.Count != 0)
                    {
                        foreach (var monitorSetting in monitorSettings)
                        {
                            if (monitorSetting != null)
                            {
                                var pubSettings = monitorSetting.Setting;
                                if (pubSettings != null && pubSettings.Count != 0)
                                {
                                    foreach (var pubSetting in pubSettings)
                                    {
                                        if (pubSetting != null)
                                        {
                                            var availability = pubSetting.Available;

                                            var allowedSubscribers = pubSetting.AllowedSubscribers;
                                            if (allowedSubscribers != null && allowedSubscribers.Count != 0)
                                            {
                                                foreach (var allowedSubscriber in allowedSubscribers)
                                                {
                                                    if (!String.IsNullOrWhiteSpace(allowedSubscriber))
                                                    {
                                                        // Keys are lowercased and trimmed, so " SubA " and
                                                        // "suba" share the key "suba". When a subscriber is
                                                        // listed more than once, the setting visited last
                                                        // decides its value; for example, true and then
                                                        // false leaves false.
                                                        idValues[allowedSubscriber.ToLower().Trim()] = availability;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return idValues;
        }

        /// <summary>
        /// Returns one new instance for each exported, non-abstract type that implements an
        /// interface named IEventMonitorGroup. A type that fails to construct is skipped. A failure
        /// while listing the types ends the scan and returns the instances made so far.
        /// </summary>
        protected override List<IEventMonitorGroup> LoadAssembliesFromDll(string fileName)
        {
            var assemblies = new List<IEventMonitorGroup>();

            try
            {
                foreach (var t in GetAssemblyExportedTypes(fileName))
                {
                    if ((t.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract)
                    {
                        try
                        {
                            var typeInterfaces = t.GetInterfaces();
                            // Interfaces are compared by simple name only, so the namespace of the
                            // matched interface is not checked.
                            if ((typeInterfaces?.Where(item => item.Name == nameof(IEventMonitorGroup)).Count() ?? 0) <= 0)
                            {
                                continue;
                            }

                            // Requires a public parameterless constructor; CreateInstance throws
                            // otherwise, and the inner catch moves on to the next type.
                            var assembly = Activator.CreateInstance(t) as IEventMonitorGroup;
                            if (assembly != null)
                            {
                                assemblies.Add(assembly);
                            }

                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return assemblies;
        }

        public override List<IEventMonitorGroup> LoadProviders()
        {
            return InternalLoadAssembly();
        }
    }
}
