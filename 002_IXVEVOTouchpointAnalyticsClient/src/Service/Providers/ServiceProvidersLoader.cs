/*
 * Loads service providers from DLL files and reports which providers the configuration marks as
 * available. LoadAssembliesFromDll creates an instance of each exported, non-abstract type whose
 * direct base class is Provider. It keeps the first one that has a ServiceModule and an integer
 * sampleFrequency under service.providers in the configuration. GetProvidersAvailableValue turns
 * the service.providers configuration object into a map from lower-cased provider name to that
 * provider's available flag.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    internal class ServiceProvidersLoader : DynamicTypeLoader<Provider>, IProviderLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger("ServiceProvidersLoader");
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(ServiceProvidersLoader));

        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            List<Provider> types = new List<Provider>();

            try
            {
                var exportedTypes = new List<Type>(Assembly.LoadFrom(fileName).GetExportedTypes());

                foreach (Type t in exportedTypes)
                {
                    try
                    {
                        // Comparing BaseType means only direct subclasses of Provider qualify; a
                        // type that derives from Provider through another class is skipped.
                        if ((t.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract && t.BaseType == typeof(Provider))
                        {
                            // An exception from constructing or inspecting one type is swallowed,
                            // and the scan goes on to the next type.
                            Provider instance = Activator.CreateInstance(t) as Provider;
                            if (instance == null) continue;

                            if (instance.ServiceModule == null) continue;

                            // For example, a provider whose Name is X is kept only if
                            // service.providers.X.sampleFrequency reads as an integer.
                            var sampleFrequency = TaConfigurationFile.Instance.ReadInt(string.Format("service.providers.{0}.sampleFrequency", instance.Name));
                            if (sampleFrequency.HasValue) //Consider service models only
                            {
                                // The break that follows means at most one provider is taken from
                                // each DLL, the first qualifying type in export order.
                                types.Add(instance);
                                //If more than one service type is present in a dll, choose the first.
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    { //don't log. This is a dirty wait to skip instance creating exceptions
                    }
                }
            }
            catch (Exception e)
            {
                // A file that can't be loaded or enumerated returns an empty list, after logging
                // and writing a Windows event-log error.
                var message = string.Format("Failed loading types from file {0}: {1}", fileName, e.ToString());
                LOG.ErrorFormat(message);
                _logManager.LogWindowsEventError(message, WindowsEventCodes.ModelLoadingException);
            }

            return types;
        }

        public override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            ConcurrentDictionary<string, bool> hashValues = new ConcurrentDictionary<string, bool>();
            dynamic providerList = _taConfig.Value.ReadObject("service.providers");
            if (providerList != null)
            {
                JObject jsonList = JObject.FromObject(providerList);
                foreach (var item in jsonList)
                {
                    string provider = item.Key?.ToLower();
                    if (!string.IsNullOrWhiteSpace(provider))
                    {
                        // A provider entry with a null value maps to false. For example, {"A":
                        // {"available": true}, "b": null} yields a → true and b → false.
                        bool available = item.Value == null ? false : LinqFuncUtils.SelectJToken<bool>(item.Value, "available");
                        // Keys that differ only in case collapse into one entry, and the later
                        // value wins.
                        hashValues[provider] = available;
                    }
                }
            }
            return hashValues;
        }
    }
}
