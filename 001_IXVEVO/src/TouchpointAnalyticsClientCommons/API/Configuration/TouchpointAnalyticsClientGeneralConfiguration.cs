using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    /// <summary>
    /// General settings of the client kept in its properties INI file ([General] section), written through
    /// the file-versioning transaction of the caller.
    /// </summary>
    public class TouchpointAnalyticsClientGeneralConfiguration : BaseTouchpointAnalyticsClientPropertiesIni
    {
        private const string SECTION = "General";

        /// <summary>
        /// The account the device is registered to (--set-account).
        /// </summary>
        public static string AccountName
        {
            get => _INI_FILE.GetSetting(SECTION, nameof(AccountName));
            set => _INI_FILE.AddSetting(SECTION, nameof(AccountName), value);
        }
    }
}
