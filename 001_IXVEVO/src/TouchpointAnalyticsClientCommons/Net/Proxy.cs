using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Net
{
    /// <summary>
    /// Which proxy authentication the client uses for its web requests, from the configuration:
    /// "proxy.enableUserAuthProxy" (the logged-on user's proxy) and "proxy.enableComputerAuthProxy" (the
    /// machine account's proxy); both off by default.
    /// </summary>
    public static class Proxy
    {
        public static bool IsEnableUserAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("proxy.enableUserAuthProxy") ?? false;
        }

        public static bool IsEnableComputerAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("proxy.enableComputerAuthProxy") ?? false;
        }
    }
}
