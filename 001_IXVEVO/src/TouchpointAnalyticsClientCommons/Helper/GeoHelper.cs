using System;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class GeoHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GeoHelper));

        /// <summary>
        /// The two-letter code of the country the device is set to (e.g. "US"); null when it is not known.
        /// </summary>
        public static string GetCountryCode()
        {
            try
            {
                return RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception ex)
            {
                LOG.Debug($"Unable to tell the country :: {ex.Message}");
                return null;
            }
        }
    }
}
