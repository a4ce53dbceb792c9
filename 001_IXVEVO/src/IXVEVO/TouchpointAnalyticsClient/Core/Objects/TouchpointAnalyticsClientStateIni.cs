/*
 * Keeps the ApplicationEnabled flag under the General section of the inherited state INI file, and
 * exposes that file's path and a reset hook.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    public class TouchpointAnalyticsClientStateIni : BaseTouchpointAnalyticsClientStateIni
    {
        private const string APPLICATION_ENABLED = "ApplicationEnabled";

        internal static string BackingFile => INI_PATH;

        internal static void Reset()
        {
            _INI_FILE.Reset();
        }

        public static bool ApplicationEnabled
        {
            // The getter and setter use the same section and key, so a value written through the
            // setter is the one the getter reads.
            get => _INI_FILE.GetBoolSetting("General", APPLICATION_ENABLED, true);
            set => _INI_FILE.AddSetting("General", APPLICATION_ENABLED, value);
        }
    }
}
