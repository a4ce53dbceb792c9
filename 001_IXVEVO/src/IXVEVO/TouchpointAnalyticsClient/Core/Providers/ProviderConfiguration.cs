/*
 * Holds, for one provider name, the include and exclude rules parsed for each configuration key
 * such as Country or Platform, and renders them as readable text. A ProviderConfigurationRule
 * matches a value by equality when it includes and by inequality when it excludes.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    public class ProviderConfiguration
    {
        public const string CONFIGURATION_COUNTRY = "Country";
        public const string CONFIGURATION_PLATFORM = "Platform";

        public string ProviderName { get; set; }
        
        public Dictionary<string, List<ProviderConfigurationRule>> Configurations;

        public override string ToString()
        {
            string s = "[" + ProviderName + "]";
            foreach (KeyValuePair<string,List<ProviderConfigurationRule>> keyValuePair in Configurations)
            {
                // Each key gets its own line, e.g. a Country list of INCLUDE BR and EXCLUDE US
                // prints as " * Country = BR, NOT US".
                s += "\n * " + keyValuePair.Key + " = " + string.Join(", ", keyValuePair.Value.ConvertAll(rule => (rule.Mode == ProviderConfigurationRule.RuleMode.EXCLUDE ? "NOT " : "")+rule.Value ).ToArray());
            }

            return s;
        }
    }

    /// <summary>
    /// Class used to hold rules defined in configuration.ini files for controlling the providers distribution.
    /// </summary>
    public class ProviderConfigurationRule
    {
        public enum RuleMode
        {
            INCLUDE,
            EXCLUDE
        };

        /// <summary>
        /// The rule mode.
        /// </summary>
        public RuleMode Mode { get; set; }

        /// <summary>
        /// The rule value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// An exclude rule for US matches DE and fails only for US; both comparisons are
        /// case-sensitive.
        /// </summary>
        public bool Matches(string valueToCheckAgainst)
        {
            if (Mode == RuleMode.INCLUDE)
            {
                return this.Value == valueToCheckAgainst;
            }
            if (Mode == RuleMode.EXCLUDE)
            {
                return this.Value != valueToCheckAgainst;
            }
            
            return false;
        }
    }
}
