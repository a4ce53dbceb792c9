using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IncidentManagementService
{
    /// <summary>
    /// The IoT incident message: the data (as JSON when it is JSON, else as text) with a new message id
    /// and the UTC time it was prepared.
    /// </summary>
    public class PayloadPreparationForIoT : IIncidentPayloadManager
    {
        public string PrepareIncidentPayload(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) return null;
            JToken content;
            try
            {
                content = JToken.Parse(data);
            }
            catch (JsonReaderException)
            {
                content = new JValue(data.Trim());
            }
            var message = new JObject
            {
                ["messageId"] = Guid.NewGuid().ToString(),
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
                ["data"] = content
            };
            return message.ToString(Formatting.None);
        }
    }
}
