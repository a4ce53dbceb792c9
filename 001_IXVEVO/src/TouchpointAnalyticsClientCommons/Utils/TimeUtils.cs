using System;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Time formats of the data files.
    /// </summary>
    public static class TimeUtils
    {
        public const string DATE_TIME_FORMAT = "yyyyMMddTHHmmss";

        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDateTime(string value, string format)
        {
            return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public static long UtcNowTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
