/*
 * Checks the two filters the Core applies before collecting:
 * CoreProviderLoader.GetProvidersToBeRemoved, which names providers whose country or platform
 * rules reject the device, and ProviderFilterFuncUtils.GetProviderAllowedToCollectData, which
 * weighs availability, analytics consent, enrollment and deployer consent for one provider.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Core
{
    /// <summary>The rules by which the Core's provider loader keeps or drops a provider.</summary>
    public class ProviderFilteringTests
    {
        [Fact]
        public void CountryAndPlatformRulesRemoveProvidersThatMatchNoRule()
        {
            // With country US and platform 8470: NotHere excludes US, OtherBoard excludes 8470,
            // and Both includes neither value, so only Kept survives, and the removed names come
            // back in configuration order.
            var removed = new CoreProviderLoader(new string[0]).GetProvidersToBeRemoved(
                "Kept={Country={US},Platform={8470}}NotHere={Country={^US}}OtherBoard={Country={US},Platform={^8470}}Both={Country={BR},Platform={1234}}",
                "US", "8470");

            // A provider failing both dimensions is listed once.
            Assert.Equal(new[] { "NotHere", "OtherBoard", "Both" }, removed);
        }

        [Fact]
        public void ProviderCollectsOnlyWhenConsentedAvailableAndAllowedForTheDevice()
        {
            // The availability key is the lower-case battery while the provider is named Battery.
            var provider = new ProviderDataCollector("Battery", new DataClassKey("9.9"));
            var available = new ConcurrentDictionary<string, bool> { ["battery"] = true };
            // Data class 9.9 is listed as disabled when the device is not enrolled, which the last
            // case relies on.
            var disabledWhenNotEnrolled = new HashSet<string> { "9.9" };
            bool Allowed(ConcurrentDictionary<string, bool> avail, bool deployerConsent, bool enrolled, bool consent, string deployers) =>
                ProviderFilterFuncUtils.GetProviderAllowedToCollectData(provider, avail, deployerConsent, enrolled, disabledWhenNotEnrolled, consent, deployers, out _);

            Assert.True(Allowed(available, false, true, true, null));
            Assert.False(Allowed(available, true, true, false, null));
            Assert.False(Allowed(new ConcurrentDictionary<string, bool> { ["battery"] = false }, true, true, true, null));
            Assert.False(Allowed(new ConcurrentDictionary<string, bool>(), true, true, true, null));
            // With a deployers value, deployer consent is needed as well: false blocks collection
            // and true allows it, while with null deployers it is not required.
            Assert.False(Allowed(available, false, true, true, "Deployer"));
            Assert.True(Allowed(available, true, true, true, "Deployer"));
            Assert.False(Allowed(available, true, false, true, null));
        }
    }
}
