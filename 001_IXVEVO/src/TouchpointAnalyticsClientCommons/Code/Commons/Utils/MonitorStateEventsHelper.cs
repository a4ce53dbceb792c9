using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Raises <see cref="MonitorStateChanged"/> for each display state change the power optimization
    /// window receives.
    /// </summary>
    public class MonitorStateEventsHelper
    {
        public event EventHandler<MonitorStateEventArgs> MonitorStateChanged;

        public void OnMonitorStateChanged(int monitorState)
        {
            MonitorStateChanged?.Invoke(this, new MonitorStateEventArgs(monitorState));
        }
    }
}
