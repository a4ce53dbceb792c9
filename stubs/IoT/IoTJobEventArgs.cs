// Stand-in for the maker's IoT device library: a job document received from the IoT broker.
using System;

namespace IoTDeviceClient
{
    public class IoTJobEventArgs : EventArgs
    {
        public IoTJobEventArgs(string jobId, string document)
        {
            JobId = jobId;
            Document = document;
        }

        public string JobId { get; }

        public string Document { get; }
    }
}
