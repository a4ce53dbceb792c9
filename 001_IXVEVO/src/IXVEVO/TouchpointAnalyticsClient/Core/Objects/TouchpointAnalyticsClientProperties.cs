/*
 * Exposes two static read-only values by delegating to the state INI (ApplicationEnabled) and the
 * properties INI (Deployers).
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    internal class TouchpointAnalyticsClientProperties : BaseTouchpointAnalyticsClientProperties
    {
        public static bool ApplicationEnabled => TouchpointAnalyticsClientStateIni.ApplicationEnabled;

        public static string Deployers => TouchpointAnalyticsClientPropertiesIni.Deployers;
    }
}
