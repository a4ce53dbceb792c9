using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// Helpers over JSON tokens.
    /// </summary>
    public static class LinqFuncUtils
    {
        /// <summary>
        /// The value at <paramref name="path"/> under <paramref name="token"/> as a <typeparamref name="T"/>;
        /// the default of <typeparamref name="T"/> when there is none.
        /// </summary>
        public static T SelectJToken<T>(this JToken token, string path)
        {
            JToken selected = token?.SelectToken(path);
            if (selected == null || selected.Type == JTokenType.Null)
            {
                return default(T);
            }
            return selected.ToObject<T>();
        }
    }
}
