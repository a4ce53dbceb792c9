using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// The content of a sender's data file: the data class key and its records.
    /// </summary>
    public class SenderMessageDataModel
    {
        public string DataClassKey { get; set; }

        public List<JToken> Data { get; set; }
    }
}
