/*
 * Checks ProviderConfigurationParser on the brace syntax Name={Dimension={value,...}} and
 * ProviderConfigurationRule.Matches. A value with a leading ^ becomes an EXCLUDE rule whose Value
 * drops the caret, other values become INCLUDE rules, and each dimension's rules keep their
 * written order.
 */
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Core
{
    public class ProviderConfigurationParserTests
    {
        [Fact]
        public void ParsesProvidersWithIncludeAndExcludeRules()
        {
            // Two providers follow each other with no separator; Battery has two country rules and
            // one platform rule.
            var parsed = new ProviderConfigurationParser().Parse("Battery={Country={US,^BR},Platform={8470}}Wifi={Country={^CN}}");

            Assert.Equal(new[] { "Battery", "Wifi" }, parsed.Select(p => p.ProviderName));
            var countries = parsed[0].Configurations[ProviderConfiguration.CONFIGURATION_COUNTRY];
            Assert.Equal(ProviderConfigurationRule.RuleMode.INCLUDE, countries[0].Mode);
            Assert.Equal("BR", countries[1].Value);
            Assert.Equal(ProviderConfigurationRule.RuleMode.EXCLUDE, countries[1].Mode);
            Assert.Equal("8470", parsed[0].Configurations[ProviderConfiguration.CONFIGURATION_PLATFORM].Single().Value);
        }

        [Fact]
        public void EmptyConfigurationGivesNoProvider()
        {
            Assert.Empty(new ProviderConfigurationParser().Parse(""));
            // Null and empty input both give an empty list rather than an exception.
            Assert.Empty(new ProviderConfigurationParser().Parse(null));
        }

        [Fact]
        public void RulesMatchByMode()
        {
            var include = new ProviderConfigurationRule { Mode = ProviderConfigurationRule.RuleMode.INCLUDE, Value = "US" };
            var exclude = new ProviderConfigurationRule { Mode = ProviderConfigurationRule.RuleMode.EXCLUDE, Value = "US" };

            Assert.True(include.Matches("US"));
            Assert.False(include.Matches("BR"));
            Assert.False(exclude.Matches("US"));
            Assert.True(exclude.Matches("BR"));
        }
    }
}
