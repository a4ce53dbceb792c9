/*
 * Decides, for each provider, whether it may collect data now, and tells its subscribers when that
 * answer may have changed. Any of the four watched publishers calls Notified, which leads to
 * Notify. Notify drops the cached Rules, runs the run-before subscribers, then the ordinary ones.
 * Each subscriber then calls GetProviderAllowedToCollectData, which resolves a fresh Rules
 * snapshot on first use through ResolveRules and passes it with the collector to
 * ProviderFilterFuncUtils. The snapshot is shared by all callers until the next Notify resets it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver
{
    /// <summary>
    /// Tells the service's orchestrators and executers which providers may collect. It is notified when the
    /// client configuration, the consent configuration or the smart-support manifest changes, and
    /// periodically; it then resolves the rules' inputs again (consents, enrollment, deployers, the data
    /// classes disabled on devices not enrolled) and notifies its subscribers: first those attached to run
    /// before the others, then the others. Each subscriber asks <see cref="GetProviderAllowedToCollectData(ProviderDataCollector, ConcurrentDictionary{string, bool}, ref StringBuilder)"/>.
    /// </summary>
    public class ProviderConfigResolverPublisher : Publisher<ProviderConfigResolverPublisher>, IPublisherV2<ProviderConfigResolverPublisher>,
        ISubscriber<TaConfigurationFile>, ISubscriber<ConsentConfigurationFile>, ISubscriber<SmartSupportConfigWorker>,
        ISubscriber<PeriodicConfigResolverNotifier>, IAnalyticsConsentHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderConfigResolverPublisher));
        private static readonly Lazy<ProviderConfigResolverPublisher> _instance =
            new Lazy<ProviderConfigResolverPublisher>(() => new ProviderConfigResolverPublisher());

        /// <summary>
        /// Locked on itself in both places it is touched, since subscribers may attach from other
        /// threads while a notification runs.
        /// </summary>
        private readonly List<ISubscriber<ProviderConfigResolverPublisher>> _runBeforeSubscribers = new List<ISubscriber<ProviderConfigResolverPublisher>>();
        /// <summary>
        /// Holds the Rules snapshot between notifications, so the consents, enrollment and settings
        /// are read once per change rather than once per provider query.
        /// </summary>
        private readonly LazyFunc<Rules> _rules;

        private ProviderConfigResolverPublisher()
        {
            _rules = new LazyFunc<Rules>(ResolveRules);
        }

        public static ProviderConfigResolverPublisher Instance => _instance.Value;

        public override string Name => nameof(ProviderConfigResolverPublisher);

        /// <summary>
        /// Attaches a subscriber that is notified before the ordinary ones.
        /// </summary>
        public void AttachSubscriberRunBeforeNotify(ISubscriber<ProviderConfigResolverPublisher> subscriber)
        {
            lock (_runBeforeSubscribers)
            {
                // Null and duplicate subscribers are ignored, so a subscriber attached twice is
                // still notified once per Notify.
                if (subscriber != null && !_runBeforeSubscribers.Contains(subscriber)) _runBeforeSubscribers.Add(subscriber);
            }
        }

        public override void Notify()
        {
            // Reset comes before any subscriber runs, so a subscriber that asks
            // GetProviderAllowedToCollectData reads rules resolved after the change, not the
            // snapshot from before it.
            _rules.Reset();
            ISubscriber<ProviderConfigResolverPublisher>[] first;
            // The list is copied under the lock and walked outside it, so a subscriber that
            // attaches another during its notification does not alter the list being enumerated,
            // and no lock is held while subscribers run.
            lock (_runBeforeSubscribers) first = _runBeforeSubscribers.ToArray();
            foreach (ISubscriber<ProviderConfigResolverPublisher> subscriber in first)
            {
                // A failing run-before subscriber is logged through OnError and does not stop the
                // rest, nor the ordinary subscribers after it.
                try
                {
                    subscriber.Notified(this);
                }
                catch (Exception ex)
                {
                    OnError(subscriber, ex);
                }
            }
            base.Notify();
        }

        public void OnError(ISubscriber<ProviderConfigResolverPublisher> subscriber, Exception exception)
        {
            LOG.Warn($"{subscriber?.GetType().Name} failed on the notification of {Name} :: {exception?.Message}");
        }

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            LOG.Debug("Client configuration changed");
            Notify();
        }

        /// <summary>
        /// The consent manager takes the new consents first, so the subscribers decide with them.
        /// </summary>
        public void Notified(IPublisher<ConsentConfigurationFile> publisher)
        {
            LOG.Debug("Consent configuration changed");
            NetworkOfficeConsentConfigManager.Instance.Notified(publisher);
            Notify();
        }

        public void Notified(IPublisher<SmartSupportConfigWorker> publisher)
        {
            LOG.Debug("Smart-support manifest changed");
            Notify();
        }

        /// <summary>
        /// The periodic call re-resolves inputs that none of the watched files announce, such as
        /// the enrollment state read from DynamicTypeLoader.
        /// </summary>
        public void Notified(IPublisher<PeriodicConfigResolverNotifier> publisher)
        {
            Notify();
        }

        public bool GetProviderAllowedToCollectData(Provider provider, ConcurrentDictionary<string, bool> providersAvailable, ref StringBuilder reasons)
        {
            // A null provider still yields a collector, with a null name and a DataClassKey built
            // from null.
            var dataCollector = new ProviderDataCollector(provider?.Name, new DataClassKey(provider?.DataClassKey));
            return GetProviderAllowedToCollectData(dataCollector, providersAvailable, ref reasons);
        }

        /// <summary>
        /// Whether <paramref name="dataCollector"/> may collect now (<see cref="ProviderFilterFuncUtils"/>),
        /// given the availability of the providers by lower-cased name; the reasons are appended to
        /// <paramref name="reasons"/>, made when null.
        /// </summary>
        public bool GetProviderAllowedToCollectData(ProviderDataCollector dataCollector, ConcurrentDictionary<string, bool> providersAvailable, ref StringBuilder reasons)
        {
            // The snapshot is taken once into a local, so all five inputs of one decision come
            // from the same resolution even if Notify resets the cache meanwhile.
            Rules rules = _rules.Value;
            bool allowed = ProviderFilterFuncUtils.GetProviderAllowedToCollectData(dataCollector, providersAvailable, rules.DeployerConsent,
                rules.DeviceEnrolled, rules.NonTechpulseDisabledDataClasses, rules.ShouldCollect, rules.Deployers, out StringBuilder log);
            // Each call adds one line. A caller passing null gets a new builder back through ref,
            // and passing the same builder to several calls collects one line per provider.
            reasons = (reasons ?? new StringBuilder()).AppendLine(log.ToString());
            return allowed;
        }

        private Rules ResolveRules()
        {
            var rules = new Rules
            {
                ShouldCollect = AnalyticsShouldHelper.ShouldCollect(this, LOG),
                DeployerConsent = NetworkOfficeConsentConfigManager.Instance.DeployerConsent,
                DeviceEnrolled = DynamicTypeLoader<Provider>.IsDeviceEnrolled(),
                NonTechpulseDisabledDataClasses = TaConfigurationFile.Instance.ReadHashset<string>("providers.generalConfiguration.nonTechpulseDisabledDataClasses")
                    ?? new HashSet<string>(),
                Deployers = BaseTouchpointAnalyticsClientPropertiesIni.Deployers
            };
            LOG.Debug($"Rules resolved: collect {rules.ShouldCollect}, deployer consent {rules.DeployerConsent}, enrolled {rules.DeviceEnrolled}, deployers '{rules.Deployers}'");
            return rules;
        }

        /// <summary>
        /// A plain holder filled only in ResolveRules and then only read, so a snapshot never
        /// changes once built.
        /// </summary>
        private class Rules
        {
            public bool ShouldCollect;
            public bool DeployerConsent;
            public bool DeviceEnrolled;
            public HashSet<string> NonTechpulseDisabledDataClasses;
            public string Deployers;
        }
    }
}
