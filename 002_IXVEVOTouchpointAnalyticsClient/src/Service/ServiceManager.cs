/*
 * Static helpers that install, uninstall, start, stop and query the service named by
 * TOUCHPOINT_ANALYTICS_SERVICE_NAME. Install and uninstall each go through a fresh
 * ProjectInstaller, so they pick up its name-setting hooks, and each controller method opens and
 * disposes its own ServiceController.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using System;
using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    public class ServiceManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceManager));

        public static void Install()
        {
            LOG.Info("Installing service");
            ServiceUtils.InstallService(new ProjectInstaller());
        }

        public static void Uninstall()
        {
            LOG.Info("Uninstalling service");
            ServiceUtils.UninstallService(new ProjectInstaller());
        }

        public static void Start(string[] args = null)
        {
            LOG.Info("Starting service");
            using ServiceController controller = new ServiceController(TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME);
            // A null args starts the service without parameters; any non-null array, even an empty
            // one, goes to Start(string[]).
            if (args != null)
            {
                controller.Start(args);
            }
            else
            {
                controller.Start();
            }
        }

        public static void Stop()
        {
            LOG.Info("Stopping service");
            using ServiceController controller = new ServiceController(TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME);
            // Stop sends the request and returns without waiting for the service to reach Stopped.
            controller.Stop();
        }

        public static bool IsInstalled()
        {
            try
            {
                using ServiceController controller = new ServiceController(TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME);
                // Reading Status forces a lookup of the service; if it is not registered, the read
                // throws and the catch turns that into false.
                var status = controller.Status;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static bool IsRunning()
        {
            try
            {
                using ServiceController controller = new ServiceController(TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME);
                // Any failure to query, a missing service included, reports false, the same as a
                // service that exists but is stopped or pending.
                return (controller.Status == ServiceControllerStatus.Running);
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
