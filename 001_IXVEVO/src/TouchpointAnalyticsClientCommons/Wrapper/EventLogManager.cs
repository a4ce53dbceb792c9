using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    /// <summary>
    /// Gives the event log of a class.
    /// </summary>
    public static class EventLogManager
    {
        public static IEventLog GetEventLogWrapper(Type type)
        {
            return new EventLogWrapper(type);
        }
    }
}
