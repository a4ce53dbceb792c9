using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement
{
    /// <summary>
    /// The IoT broker could not be reached or refused a message.
    /// </summary>
    public class IoTException : Exception
    {
        public IoTException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
