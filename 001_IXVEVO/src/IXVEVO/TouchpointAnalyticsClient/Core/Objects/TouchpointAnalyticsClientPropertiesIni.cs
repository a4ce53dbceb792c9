/*
 * Gives code in this assembly the inherited INI path and a Reset hook for the inherited properties
 * INI file object.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    internal class TouchpointAnalyticsClientPropertiesIni : BaseTouchpointAnalyticsClientPropertiesIni
    {
        internal static string BackingFile => INI_PATH;

        internal static void Reset()
        {
            _INI_FILE.Reset();
        }
    }
}
