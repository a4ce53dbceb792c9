using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// What the client's installer leaves on the machine: its product code and the Windows Installer records.
    /// </summary>
    public static class TaInstallerUtils
    {
        /// <summary>
        /// The product code of the client's installer package.
        /// </summary>
        public const string PRODUCT_CODE = "{75F45663-D259-4413-ABD0-8F04ED5B18B5}";

        private const string PRODUCT_KEY = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Analytics Client";
        private const string UPGRADE_CODES_KEY = @"SOFTWARE\Classes\Installer\UpgradeCodes\";

        /// <summary>
        /// The deployers the installed package was built for, as the installer records them; null when absent.
        /// </summary>
        public static string Deployers
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PRODUCT_KEY))
                {
                    return key?.GetValue("Deployers") as string;
                }
            }
        }

        /// <summary>
        /// The product code ("{...}") of the installed product of <paramref name="upgradeCode"/>, from the
        /// Windows Installer records; an empty string when no product of it is installed.
        /// </summary>
        public static string GetProductcodefromUpgradecode(string upgradeCode)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UPGRADE_CODES_KEY + PackGuid(upgradeCode)))
            {
                string packedProductCode = key?.GetValueNames().FirstOrDefault(name => name.Length == 32);
                return packedProductCode == null ? string.Empty : UnpackGuid(packedProductCode);
            }
        }

        /// <summary>
        /// The Windows Installer's "packed" form of a GUID: the first three groups reversed, then the two hex
        /// digits of each remaining byte swapped, without braces or dashes.
        /// </summary>
        public static string PackGuid(string guid)
        {
            string hex = new Guid(guid).ToString("N").ToUpperInvariant();
            var packed = new StringBuilder(32);
            packed.Append(Reverse(hex.Substring(0, 8))).Append(Reverse(hex.Substring(8, 4))).Append(Reverse(hex.Substring(12, 4)));
            for (int i = 16; i < 32; i += 2)
            {
                packed.Append(hex[i + 1]).Append(hex[i]);
            }
            return packed.ToString();
        }

        /// <summary>
        /// The GUID ("{...}") of a packed form; packing is its own inverse.
        /// </summary>
        public static string UnpackGuid(string packedGuid)
        {
            return new Guid(PackGuid(new Guid(packedGuid).ToString())).ToString("B").ToUpperInvariant();
        }

        private static string Reverse(string text)
        {
            return new string(text.Reverse().ToArray());
        }
    }
}
