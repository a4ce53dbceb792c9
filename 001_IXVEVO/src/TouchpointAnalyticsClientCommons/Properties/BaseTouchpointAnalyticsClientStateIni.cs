/*
 * Keeps the TransmissionEnabled flag in the "General" section of the state INI file.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The client's state INI file in the data folder.
    /// </summary>
    public class BaseTouchpointAnalyticsClientStateIni
    {
        private const string SECTION = "General";

        protected static string INI_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClientState.ini");

        protected static IniFile _INI_FILE = new IniFile(INI_PATH);

        public static bool TransmissionEnabled
        {
            // A missing or unparseable value reads as true; the setter stores "True" or "False",
            // which parse back.
            get => _INI_FILE.GetBoolSetting(SECTION, nameof(TransmissionEnabled), true);
            set => _INI_FILE.AddSetting(SECTION, nameof(TransmissionEnabled), value);
        }
    }
}
