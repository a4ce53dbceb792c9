using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    /// <summary>
    /// Writes a class's messages to the Windows event log (and to its log), at three levels.
    /// </summary>
    public interface IEventLog
    {
        bool LogWindowsEventError(string message, WindowsEventCodes eventCode);

        bool LogWindowsEventWarning(string message, WindowsEventCodes eventCode);

        bool LogWindowsEventInformation(string message, WindowsEventCodes eventCode);
    }
}
