using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Writes entries to the Windows event log.
    /// </summary>
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLogUtils));

        /// <summary>
        /// Writes <paramref name="message"/> as an entry of <paramref name="entryType"/> with the event id of
        /// <paramref name="eventCode"/> under <paramref name="eventSource"/> in <paramref name="logName"/>.
        /// The caller's name is logged with the message at the level of <paramref name="logLevel"/>.
        /// </summary>
        public static bool WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode,
            string className = null, EventLogEntryType logLevel = EventLogEntryType.Information,
            string logName = "Application", string eventSource = null)
        {
            string source = eventSource ?? TouchpointAnalyticsClientConstants.ApplicationName;
            string text = className == null ? message : $"[{className}] {message}";
            if (logLevel == EventLogEntryType.Error) LOG.Error(text);
            else if (logLevel == EventLogEntryType.Warning) LOG.Warn(text);
            else LOG.Info(text);
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }
                EventLog.WriteEntry(source, message, entryType, (int)eventCode);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to write the event {eventCode} :: {ex.Message}");
                return false;
            }
        }
    }
}
