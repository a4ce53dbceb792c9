using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The data classes that must not be collected on this device for privacy.
    /// </summary>
    public class BlackListedPrivacyProviderHelper
    {
        public BlackListedPrivacyProviderHelper(IEnumerable<string> blackListedDataClasses)
        {
            BlackListedDataClasses = new HashSet<string>(blackListedDataClasses ?? new string[0], StringComparer.OrdinalIgnoreCase);
        }

        public HashSet<string> BlackListedDataClasses { get; }
    }
}
