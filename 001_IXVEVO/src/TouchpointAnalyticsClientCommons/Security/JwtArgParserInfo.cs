using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// The settings of the command-line argument parser ("service.jwtArgParser" in the configuration): whether
    /// arguments are taken at all, and what the signed token (JWT) carrying them must have to be trusted: its
    /// issuer, its audience and the Base64 HMAC-SHA256 key it is signed with.
    /// </summary>
    public class JwtArgParserInfo
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("audience")]
        public string Audience { get; set; }

        [JsonProperty("signingKey")]
        public string SigningKey { get; set; }
    }
}
