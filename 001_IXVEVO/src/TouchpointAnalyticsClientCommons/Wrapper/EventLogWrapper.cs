using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    /// <summary>
    /// The event log of one class: each entry is written through <see cref="EventLogUtils"/> with the
    /// class's name, at the entry's own level.
    /// </summary>
    public class EventLogWrapper : IEventLog
    {
        private readonly string _className;

        public EventLogWrapper(Type type)
        {
            _className = type?.Name;
        }

        public bool LogWindowsEventError(string message, WindowsEventCodes eventCode)
        {
            return Write(message, EventLogEntryType.Error, eventCode);
        }

        public bool LogWindowsEventWarning(string message, WindowsEventCodes eventCode)
        {
            return Write(message, EventLogEntryType.Warning, eventCode);
        }

        public bool LogWindowsEventInformation(string message, WindowsEventCodes eventCode)
        {
            return Write(message, EventLogEntryType.Information, eventCode);
        }

        private bool Write(string message, EventLogEntryType entryType, WindowsEventCodes eventCode)
        {
            return EventLogUtils.WriteEntryInEvents(message, entryType, eventCode, _className, entryType);
        }
    }
}
