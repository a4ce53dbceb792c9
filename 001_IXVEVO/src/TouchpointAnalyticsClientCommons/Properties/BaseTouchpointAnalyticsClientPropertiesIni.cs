/*
 * Reads and writes the Deployers and TouchpointAnalyticsClientID values in the "General" section
 * of the properties INI file; each access goes to the file through the shared IniFile.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The client's properties INI file in the data folder.
    /// </summary>
    public class BaseTouchpointAnalyticsClientPropertiesIni
    {
        private const string SECTION = "General";

        protected static string INI_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClientProperties.ini");

        /// <summary>
        /// Built from INI_PATH when the type initializes, so it must stay declared after INI_PATH;
        /// assigning INI_PATH later does not move this file.
        /// </summary>
        protected static IniFile _INI_FILE = new IniFile(INI_PATH);

        public static string Deployers
        {
            get => _INI_FILE.GetSetting(SECTION, nameof(Deployers));
            set => _INI_FILE.AddSetting(SECTION, nameof(Deployers), value);
        }

        public static string TouchpointAnalyticsClientID
        {
            get => _INI_FILE.GetSetting(SECTION, nameof(TouchpointAnalyticsClientID));
            set => _INI_FILE.AddSetting(SECTION, nameof(TouchpointAnalyticsClientID), value);
        }
    }
}
