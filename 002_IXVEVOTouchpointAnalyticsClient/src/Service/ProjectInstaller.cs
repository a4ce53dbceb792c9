/*
 * Registers the service with Windows. InitializeComponent sets the LocalSystem account and a
 * placeholder name, and the before-install and before-uninstall hooks replace that name with
 * TOUCHPOINT_ANALYTICS_SERVICE_NAME, so both operations target the same registered service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Disposed in Dispose when non-null; InitializeComponent never assigns it.
        /// </summary>
        private IContainer components;

        private ServiceProcessInstaller TouchpointAnalyticsClientServiceProcessInstaller;

        private ServiceInstaller TouchpointAnalyticsClientServiceInstaller;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TouchpointAnalyticsClientServiceProcessInstaller = new ServiceProcessInstaller();
            this.TouchpointAnalyticsClientServiceInstaller = new ServiceInstaller();
            //
            // TouchpointAnalyticsClientServiceProcessInstaller
            //
            this.TouchpointAnalyticsClientServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.TouchpointAnalyticsClientServiceProcessInstaller.Password = null;
            this.TouchpointAnalyticsClientServiceProcessInstaller.Username = null;
            // 
            // TouchpointAnalyticsClientServiceInstaller
            // 
            this.TouchpointAnalyticsClientServiceInstaller.DisplayName = "IXVEVO Touchpoint Analytics";
            this.TouchpointAnalyticsClientServiceInstaller.ServiceName = "SetInCode";
            this.TouchpointAnalyticsClientServiceInstaller.StartType = ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.TouchpointAnalyticsClientServiceProcessInstaller,
            this.TouchpointAnalyticsClientServiceInstaller});

        }

        #endregion

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);

            // Overwrites the "SetInCode" placeholder from InitializeComponent; without this the
            // service would be registered under that literal name.
            TouchpointAnalyticsClientServiceInstaller.ServiceName = TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME;
            TouchpointAnalyticsClientServiceInstaller.StartType = ServiceStartMode.Automatic;
            // A delayed automatic start defers launch until after the other automatic services at
            // boot.
            TouchpointAnalyticsClientServiceInstaller.DelayedAutoStart = true;
            TouchpointAnalyticsClientServiceInstaller.Description = "Service for IXVEVO device health";
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            // Uninstall must use the same name as install, or it would target a service called
            // "SetInCode".
            TouchpointAnalyticsClientServiceInstaller.ServiceName = TouchpointAnalyticsClientService.TOUCHPOINT_ANALYTICS_SERVICE_NAME;
        }
    }
}
