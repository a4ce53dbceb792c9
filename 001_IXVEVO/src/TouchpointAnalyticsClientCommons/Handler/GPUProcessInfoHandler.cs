using System;
using System.Diagnostics;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Ends the graphics-information helper processes the client starts.
    /// </summary>
    public class GPUProcessInfoHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GPUProcessInfoHandler));

        /// <summary>
        /// The process name of the graphics-information helper.
        /// </summary>
        public const string GPU_PROCESS_NAME = "TouchpointGpuInfo";

        /// <summary>
        /// True while a graphics-information helper runs, i.e. there is one to kill.
        /// </summary>
        public static bool KillGpuProcess => Process.GetProcessesByName(GPU_PROCESS_NAME).Length > 0;

        /// <summary>
        /// Kills every graphics-information helper.
        /// </summary>
        public void KillAllGpuProcess()
        {
            foreach (Process process in Process.GetProcessesByName(GPU_PROCESS_NAME))
            {
                Kill(process);
            }
        }

        /// <summary>
        /// Kills the graphics-information helpers started by the process <paramref name="parentId"/>.
        /// </summary>
        public void KillGpuProcessByParentId(int parentId)
        {
            if (Process.GetProcessesByName(GPU_PROCESS_NAME).Length == 0)
            {
                return;
            }
            string query = $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {parentId} AND Name = '{GPU_PROCESS_NAME}.exe'";
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementBaseObject child in searcher.Get())
                {
                    Kill(Process.GetProcessById(Convert.ToInt32(child["ProcessId"])));
                }
            }
        }

        private static void Kill(Process process)
        {
            try
            {
                LOG.Info($"Killing {process.ProcessName} ({process.Id})");
                process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
            {
                LOG.Info($"Process {process.Id} already ended :: {ex.Message}");
            }
        }
    }
}
