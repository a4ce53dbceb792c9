using System.Collections;
using System.Configuration.Install;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Installs and uninstalls a Windows service through its installer class (as InstallUtil does): the
    /// service binary is the assembly that declares the installer.
    /// </summary>
    public static class ServiceUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceUtils));

        public static void InstallService(Installer installer)
        {
            var state = new Hashtable();
            installer.Context = CreateContext(installer);
            try
            {
                installer.Install(state);
                installer.Commit(state);
            }
            catch
            {
                LOG.Warn("Service installation failed, rolling back");
                installer.Rollback(state);
                throw;
            }
        }

        public static void UninstallService(Installer installer)
        {
            installer.Context = CreateContext(installer);
            installer.Uninstall(null);
        }

        private static InstallContext CreateContext(Installer installer)
        {
            string assemblyPath = installer.GetType().Assembly.Location;
            LOG.Info($"Service binary: {assemblyPath}");
            return new InstallContext(null, new[] { "/assemblypath=" + assemblyPath });
        }
    }
}
