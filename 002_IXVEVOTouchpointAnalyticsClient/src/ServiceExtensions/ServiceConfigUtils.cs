/*
 * Changes a service's recovery settings through the Windows service control manager.
 * SetRecoveryActions opens the local manager and then the service, copies the given actions into
 * an unmanaged array of SC_ACTION, and passes it to ChangeServiceConfig2 with a one-day reset
 * period. Any failure is logged and returned as false. The finally block releases the buffer and
 * handles in reverse order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace ServiceExtensions
{
    /// <summary>
    /// Changes a service's settings in the service control manager.
    /// </summary>
    public static class ServiceConfigUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceConfigUtils));

        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        /// <summary>The failure count goes back to zero after a day without failure.</summary>
        private const int RESET_PERIOD_SECONDS = 86400;

        /// <summary>
        /// Sequential layout gives the native SC_ACTION shape: two 4-byte ints, Type then Delay, 8
        /// bytes per entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public int Type;
            public int Delay;
        }

        /// <summary>
        /// The field order follows the native failure-actions structure, and the Unicode charset
        /// matches the W entry points. The message and command are left null here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public int cActions;
            /// <summary>
            /// Points to the unmanaged array of cActions entries that SetRecoveryActions builds.
            /// </summary>
            public IntPtr lpsaActions;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after each call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Sets what the service control manager does on the service's first, second and later failures
        /// (the last action repeats); false, with the reason logged, when the settings could not be changed.
        /// </summary>
        public static bool SetRecoveryActions(string serviceName, params FailureAction[] actions)
        {
            // The handles and buffer start at zero so the finally block frees only what was
            // actually obtained.
            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            IntPtr actionsBuffer = IntPtr.Zero;
            try
            {
                // Null machine and database names open the local default database.
                scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (scManager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                service = OpenService(scManager, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

                // Null actions become an empty list, and each FailureAction is copied into the
                // native layout.
                SC_ACTION[] scActions = (actions ?? new FailureAction[0])
                    .Select(a => new SC_ACTION { Type = (int)a.Type, Delay = a.Delay }).ToArray();
                int size = Marshal.SizeOf(typeof(SC_ACTION));
                // Math.Max keeps the allocation non-zero when there are no actions; three actions
                // take 3 * 8 = 24 bytes.
                actionsBuffer = Marshal.AllocHGlobal(size * Math.Max(scActions.Length, 1));
                for (int i = 0; i < scActions.Length; i++)
                {
                    // Entry i goes at offset i * size, so the second one starts at byte 8.
                    Marshal.StructureToPtr(scActions[i], actionsBuffer + i * size, false);
                }
                var failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = RESET_PERIOD_SECONDS,
                    cActions = scActions.Length,
                    lpsaActions = actionsBuffer
                };
                // The buffer must stay allocated until this call returns, which is why it is freed
                // only in finally.
                if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                LOG.Info($"Recovery actions of {serviceName} set: {string.Join(", ", scActions.Select(a => $"{(RecoverAction)a.Type} after {a.Delay} ms"))}");
                return true;
            }
            catch (Exception ex)
            {
                // Errors from opening either handle also end here, so callers get false rather
                // than an exception.
                LOG.Warn($"Unable to set the recovery actions of {serviceName} :: {ex.Message}");
                return false;
            }
            finally
            {
                if (actionsBuffer != IntPtr.Zero) Marshal.FreeHGlobal(actionsBuffer);
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                if (scManager != IntPtr.Zero) CloseServiceHandle(scManager);
            }
        }
    }
}
