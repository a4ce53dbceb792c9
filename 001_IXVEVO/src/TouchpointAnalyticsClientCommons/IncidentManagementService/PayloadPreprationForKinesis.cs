using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService
{
    /// <summary>
    /// The Kinesis record: the queued JSON document itself, without indentation. Content that is not JSON
    /// gives no record.
    /// </summary>
    public class PayloadPreprationForKinesis : IIncidentPayloadManager
    {
        public string PrepareIncidentPayload(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) return null;
            try
            {
                return JToken.Parse(data).ToString(Formatting.None);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
