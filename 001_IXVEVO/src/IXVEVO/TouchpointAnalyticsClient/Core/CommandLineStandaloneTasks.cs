using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class CommandLineStandaloneTasks
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CommandLineStandaloneTasks));

        /// <summary>
        /// Our own process id is skipped so the caller survives. A process that has already exited
        /// or cannot be ended is logged and skipped.
        /// </summary>
        public static void KillOtherClientProcesses()
        {
            int ourId = Process.GetCurrentProcess().Id;

            // Kill other touchpoints that are running
            Process[] touchpointProcesses = Process.GetProcessesByName(TouchpointAnalyticsClientConstants.ExeName);
            foreach (Process touchpointProcess in touchpointProcesses)
            {
                if (touchpointProcess.Id != ourId)
                {
                    try
                    {
                        touchpointProcess.Kill();
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                    {
                        LOG.Info("Unable to end client process " + touchpointProcess.Id + " : " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Kills all GPU helper processes and removes the manufacturer JSON, so the updated client
        /// does not pick up a file left by an older parent.
        /// </summary>
        public static void CleanGPUClientInfo()
        {
            LOG.InfoFormat("cleaning GPU client on update");
            //Get manufacturer JSON and kill processes as not recreated by installer
            try
            {
                GPUProcessInfoHandler gpuHandler = new GPUProcessInfoHandler();
                gpuHandler.KillAllGpuProcess();
            }
            catch (Exception ex)
            {
                // Failures are logged only, so the JSON cleanup below still runs.
                LOG.InfoFormat("Error while killing GPU Process : " + ex.Message);
            }

            //Removing Graphic Manufacturer JSON does not consumes memory
            //Prevents incosistance in upgrade as if new process we dont have parent older JSON
            try
            {
                IGraphicsManufactureFileInfo gMHelper = new GraphicsManufacturerHelper();
                // The JSON text is captured before the file is deleted, so it can still be written
                // to the event log.
                String graphicsJson = gMHelper.ToString();

                //If True Push Json in EventLog, Default False
                if (TaConfigurationFile.Instance.ReadBool("GraphicsInfoProcss.LogJsonOnUpdate").GetValueOrDefault())
                {
                    // Add eventlog entry.
                    Commons.Utils.EventLogUtils.WriteEntryInEvents(graphicsJson, EventLogEntryType.Information, WindowsEventCodes.GpuDetailed, "IXVEVO Touchpoint Analytics Client", EventLogEntryType.Information);
                }

                // Runs whether or not the JSON was logged. That logging is off unless the config
                // flag is true.
                gMHelper.DeleteFile();
            }
            catch (Exception ex)
            {
                LOG.InfoFormat("Error while removing manufacturer info file : " + ex.Message);
            }
        }

        /// <summary>
        /// Set the account name
        /// </summary>
        /// <param name="accountName">The account name to set</param>
        internal static void SetAccountName(String accountName)
        {
            // init logging system for future use
            TaLogManagement.InitializeLog(false);

            // The account name is set inside a transaction. It is written only by Commit, and an
            // exception before that leaves it uncommitted.
            FileVersioning.Instance.BeginTransaction();

            LOG.InfoFormat("Setting AccountName to: {0}", accountName);
            TouchpointAnalyticsClientGeneralConfiguration.AccountName = accountName;
            FileVersioning.Instance.Commit();
        }

        /// <summary>
        /// Uninstalls TPA Service
        /// </summary>
        public static bool Uninstall()
        {
            //logger preparing
            TaLogManagement.InitializeLog(true);

            LOG.InfoFormat("Uninstalling");

            // Other client instances are killed before the service is stopped, so none restarts or
            // holds files.
            KillOtherClientProcesses();

            // Check if the service is running and stop it
            if (ServiceManager.IsRunning())
            {
                ServiceManager.Stop();
            }

            if (ServiceManager.IsInstalled())
            {
                try
                {
                    // Uninstall the service using the internal installer utility
                    ServiceManager.Uninstall();

                    // The install state is checked again after uninstalling. Exit ends the process
                    // here, so false is returned only when Uninstall throws.
                    if (ServiceManager.IsInstalled())
                    {
                        TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SERVICE_UNINSTALL_FAILED);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            //shutdown logger
            TaLogManagement.ShutdownLog();

            // All done - delete the configuration folder
            try
            {
                // The logger is shut down first so its files in this folder are released. A
                // folder already gone or a file still in use is logged, not thrown.
                Directory.Delete(TouchpointAnalyticsClientConstants.CommonDataFolderPath, true);
            }

            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                LOG.Info("Exception in deleting file : " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Installs TA Service
        /// </summary>
        public static void Install(string[] args = null)
        {
            // init logging system for future use
            TaLogManagement.InitializeLog(false);

            LOG.InfoFormat("Installing...");

            //Install the service
            LOG.InfoFormat("Installing service...");
            // An existing service is removed first, so install always creates it fresh.
            if (ServiceManager.IsInstalled())
            {
                LOG.InfoFormat("TA Service detected..");
                ServiceManager.Uninstall();
            }
            try
            {
                // If Install or Start fails, Exit ends the process, so the success line below is
                // reached only when both succeed.
                ServiceManager.Install();
                // Start the service
                ServiceManager.Start(args);
            }
            catch (Exception e)
            {
                LOG.Fatal(e);
                // Error - service creation failed 
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SERVICE_INSTALLATION_FAILED);
            }

            LOG.InfoFormat("Successfully installed");
        }

        /// <summary>
        /// Prepares for an update
        /// </summary>
        public static void PrepareUpdate()
        {
            TaLogManagement.InitializeLog(false);
            LOG.InfoFormat("Preparing update...");
            //Stop HEP and remove registry
            //Stopping HEP from Installer and App Cleared
            String cleanPC = TaInstallerUtils.PRODUCT_CODE.Replace("{", "");
            // The braces are stripped from the product code, so "{ABC}" becomes "ABC" before
            // Connect.
            cleanPC = cleanPC.Replace("}", "");
            HEPHelper hepHelper = new HEPHelper();
            // Monitoring is suspended only if the connection succeeds. Otherwise the update goes
            // on without it.
            if (hepHelper.Connect(cleanPC))
            {
                hepHelper.SuspendMonitoring();
            }

            // Client processes and the service are stopped after monitoring is suspended.
            KillOtherClientProcesses();
            if (ServiceManager.IsRunning())
            {
                ServiceManager.Stop();
            }
            LOG.InfoFormat("Prepared update");
        }

        /// <summary>
        /// Finalizes an update
        /// </summary>
        public static void FinalizeUpdate(string[] args = null)
        {
            TaLogManagement.InitializeLog(false);

            LOG.InfoFormat("Finalizing update...");
            // GPU processes and JSON are cleared before the service starts, so the new processes
            // are created without the old file.
            CleanGPUClientInfo();
            // A service that fails to start must not leave HEP monitoring suspended: resume it all the same.
            try
            {
                ServiceManager.Start(args);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to start the service :: " + e.Message);
            }

            String cleanPC = TaInstallerUtils.PRODUCT_CODE.Replace("{", "");
            cleanPC = cleanPC.Replace("}", "");

            HEPHelper hepHelper = new HEPHelper();
            // Monitoring is resumed after the service start, mirroring PrepareUpdate.
            if (hepHelper.Connect(cleanPC))
            {
                hepHelper.ResumeMonitoring();
            }
            LOG.InfoFormat("Finalized update");
        }
    }
}
