using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Writes the event of a fatal error, when the logging system itself may be unusable.
    /// </summary>
    public static class EventLogOnFatalUtils
    {
        public static int GetFatalWinEventID(IEventLogOnFatal program)
        {
            return (int)WindowsEventCodes.TouchpointCommonErrorFatal;
        }

        /// <summary>
        /// Returns null when the entry was written, otherwise the text of the failure.
        /// </summary>
        public static string WriteEntryInEvents(IEventLogOnFatal program, string message, int eventId, EventLogEntryType entryType,
            string category, EventLogEntryType logLevel)
        {
            try
            {
                string source = program.GetType().Assembly.GetName().Name;
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, $"{category} :: {message}", entryType, eventId);
                return null;
            }
            catch (Exception ex)
            {
                return $"Unable to write the fatal event {eventId} ({logLevel}) :: {ex}";
            }
        }
    }
}
