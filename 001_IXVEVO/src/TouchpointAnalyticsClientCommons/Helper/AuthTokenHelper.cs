using System;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The token the cloud's authentication service (the address at "cloud.authenticationUrl") gives the
    /// client for its cloud calls.
    /// </summary>
    public static class AuthTokenHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AuthTokenHelper));

        /// <summary>The "authToken" of the authentication answer; null when there is none.</summary>
        public static string GetAuthToken()
        {
            string url = TaConfigurationFile.Instance.ReadString("cloud.authenticationUrl");
            if (string.IsNullOrWhiteSpace(url))
            {
                LOG.Warn("No authentication address in the configuration");
                return null;
            }
            try
            {
                using (var client = new WebClient())
                {
                    client.QueryString["clientId"] = Unit.CreateDefault().ClientId;
                    return JObject.Parse(client.DownloadString(url)).Value<string>("authToken");
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to get an authentication token from {url} :: {ex.Message}");
                return null;
            }
        }
    }
}
