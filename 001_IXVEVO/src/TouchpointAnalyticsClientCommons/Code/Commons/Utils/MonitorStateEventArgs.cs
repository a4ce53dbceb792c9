using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The new display state: 0 = off, 1 = on, 2 = dimmed.
    /// </summary>
    public class MonitorStateEventArgs : EventArgs
    {
        public MonitorStateEventArgs(int monitorState)
        {
            MonitorState = monitorState;
        }

        public int MonitorState { get; }
    }
}
