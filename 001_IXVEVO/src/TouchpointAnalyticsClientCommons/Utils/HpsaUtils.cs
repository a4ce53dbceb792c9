using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Whether the maker's support assistant (HPSA) is installed.
    /// </summary>
    public static class HpsaUtils
    {
        private const string HPSA_KEY = @"SOFTWARE\MellaDor\IXVEVO Support Assistant";

        public static bool HpsaInstalled
        {
            get
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = machine.OpenSubKey(HPSA_KEY))
                    {
                        if (key != null)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
