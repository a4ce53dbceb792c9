/*
 * Turns a compact text form such as Foo={Country={BR,^US},Platform={X}} into a list of
 * ProviderConfiguration objects using one regular expression. Each regex match is one provider
 * block. Within it, the repeated Configuration and Value groups keep one capture per key, paired
 * by index. Each comma-separated value becomes an include rule, or an exclude rule when it starts
 * with a caret.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    public class ProviderConfigurationParser
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderConfigurationParser));

        /// <summary>
        /// Only word characters, commas, carets, '=' and braces fit the pattern, so a space inside
        /// a block stops that block from matching as written.
        /// </summary>
        private const String CONFIGURATION_REGEX_PATTERN = @"(?:(?<Provider>\w+)={(?:,?(?<Configuration>\w+)={(?<Value>(?:,?\^?[\w]+)+)})+?})+?";

        public List<ProviderConfiguration> Parse(String configurationString)
        {
            List<ProviderConfiguration> configurationList = new List<ProviderConfiguration>();

            if (String.IsNullOrEmpty(configurationString))
            {
                LOG.Info("No configuration was informed");
                return configurationList;
            }

            Regex regex = new Regex(CONFIGURATION_REGEX_PATTERN, RegexOptions.None);

            // Iterate name capture groups (those captured between "(?<" and ">").
            foreach (Match m in regex.Matches(configurationString))
            {
                Dictionary<string, List<ProviderConfigurationRule>> entry = new Dictionary<string, List<ProviderConfigurationRule>>();
                ProviderConfiguration providerConfiguration = new ProviderConfiguration
                {
                    ProviderName = m.Groups["Provider"].Value.Trim(),
                    Configurations = entry
                };

                Group configurationGroups = m.Groups["Configuration"];
                Group valueGroup = m.Groups["Value"];

                // Configuration and Value captures are added in step within one match, so index i
                // of each belongs to the same key; e.g. Country={BR,^US} gives the key Country and
                // the value text "BR,^US".
                for (int captureIndex = 0; captureIndex < configurationGroups.Captures.Count; captureIndex++)
                {
                    string configurationKey = configurationGroups.Captures[captureIndex].Value.Trim();
                    string[] configurationGroupsValues = valueGroup.Captures[captureIndex].Value.Split(',');

                    List<ProviderConfigurationRule> valuesList = new List<ProviderConfigurationRule>();
                    foreach (string configurationGroupValue in configurationGroupsValues)
                    {
                        ProviderConfigurationRule.RuleMode ruleMode = ProviderConfigurationRule.RuleMode.INCLUDE;
                        string ruleValue = configurationGroupValue.Trim();

                        // The caret marks exclusion and is stripped, so "^US" becomes an EXCLUDE
                        // rule with value US.
                        if (ruleValue.StartsWith("^"))
                        {
                            ruleMode = ProviderConfigurationRule.RuleMode.EXCLUDE;
                            ruleValue = ruleValue.Remove(0, 1);
                        }

                        valuesList.Add(new ProviderConfigurationRule
                        {
                            Mode = ruleMode,
                            Value = ruleValue
                        });
                    }

                    // A key repeated within one block keeps only its last value list.
                    entry[configurationKey] = valuesList;
                }

                // Blocks are not merged, so the same provider name in two blocks yields two
                // entries.
                configurationList.Add(providerConfiguration);
            }

            return configurationList;
        }
    }
}
