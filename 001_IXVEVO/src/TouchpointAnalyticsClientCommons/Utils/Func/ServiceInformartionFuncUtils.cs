using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils.Func
{
    /// <summary>
    /// Facts about the installed client.
    /// </summary>
    public static class ServiceInformartionFuncUtils
    {
        private const string SERVICE_EXE_NAME = "TouchpointAnalyticsClientService.exe";

        /// <summary>
        /// How the program <paramref name="applicationType"/> was installed: INF when it runs from the driver
        /// store, MSI when the Windows uninstall records hold the client's product, otherwise standalone.
        /// <paramref name="applicationPath"/> is the program's file.
        /// </summary>
        public static InstallerType GetInstallerType(ApplicationType applicationType, out string applicationPath)
        {
            string exeName = applicationType == ApplicationType.Service ? SERVICE_EXE_NAME : TouchpointAnalyticsClientConstants.ExeName + ".exe";
            applicationPath = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, exeName);

            if (applicationPath.IndexOf("DriverStore", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return InstallerType.INF;
            }
            if (!string.IsNullOrEmpty(new MSIProductCode().GetTaClientProductcodeOnExeStart(1)))
            {
                return InstallerType.MSI;
            }
            return InstallerType.Standalone;
        }
    }
}
