using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The device's enrollment status, raised when it changes.
    /// </summary>
    public class DeviceEnrollmentStatusEvent : EventArgs
    {
        public DeviceEnrollmentStatusEvent(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }
}
