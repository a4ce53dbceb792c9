using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// JSON helpers for the client's data files.
    /// </summary>
    public static class TouchpointAnalyticsClientJsonConverter
    {
        /// <summary>
        /// The objects of a JSON array (or the one object of a JSON object); empty for empty text.
        /// </summary>
        public static List<JObject> ParseJObjectList(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<JObject>();
            }
            JToken token = JToken.Parse(json);
            if (token is JObject jObject)
            {
                return new List<JObject> { jObject };
            }
            return token.Children<JObject>().ToList();
        }
    }
}
