using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    public static class AppInformationHelperExtension
    {
        /// <summary>The device's tenant ID; empty when there is none.</summary>
        public static string GetTenantId(this IAppInformationHelper self)
        {
            return TechpulseDataExtension.GetTenantID(null, null, string.Empty);
        }

        /// <summary>The device's time zone (its system id).</summary>
        public static string GetTimeZone(this IAppInformationHelper self)
        {
            return TimeZoneInfo.Local.Id;
        }
    }
}
