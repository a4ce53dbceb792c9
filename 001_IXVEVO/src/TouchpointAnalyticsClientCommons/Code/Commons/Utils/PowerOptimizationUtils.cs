/*
 * Keeps one hidden window alive so Windows can deliver display power-state broadcasts to the
 * process. The lazy Instance builds the window on first use. Once its handle exists,
 * OnHandleCreated registers that handle for the console display-state setting. WndProc turns each
 * matching broadcast into a MonitorStateChanged event through the shared MonitorStateEventsHelper,
 * and OnHandleDestroyed drops the registration. Broadcasts arrive only while a message loop runs
 * on the window's thread, so events flow only once that loop is running and subscribers have
 * attached to MonitorStateEventsHelper.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The service's hidden window, run with Application.Run: it registers for the display power-state
    /// notifications of Windows and hands each one on through <see cref="MonitorStateEventsHelper"/>
    /// (0 = display off, 1 = display on, 2 = dimmed).
    /// </summary>
    public class PowerOptimizationUtils : Form
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PowerOptimizationUtils));

        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");

        /// <summary>
        /// Lazy caches whatever Create returns, so if the first construction fails, Instance stays
        /// null for the life of the process and callers must null-check it.
        /// </summary>
        private static readonly Lazy<PowerOptimizationUtils> _instance = new Lazy<PowerOptimizationUtils>(Create);

        /// <summary>
        /// Holds the registration handle from RegisterPowerSettingNotification; IntPtr.Zero means
        /// not registered, which lets OnHandleDestroyed skip unregistering.
        /// </summary>
        private IntPtr _displayStateNotification = IntPtr.Zero;

        /// <summary>
        /// The one window; null when no window can be made (no desktop).
        /// </summary>
        public static PowerOptimizationUtils Instance => _instance.Value;

        /// <summary>
        /// Created with the form and never replaced, so subscribers can attach before or after the
        /// handle exists.
        /// </summary>
        public MonitorStateEventsHelper MonitorStateEventsHelper { get; } = new MonitorStateEventsHelper();

        private PowerOptimizationUtils()
        {
            Text = "PowerOptimizationUtils";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
        }

        private static PowerOptimizationUtils Create()
        {
            try
            {
                return new PowerOptimizationUtils();
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to create the power optimization window :: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The window only receives messages: its handle is made, it is never shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Application.Run's request to show the form lands here; creating the handle is what
            // triggers OnHandleCreated and so the registration, while the base call is always told
            // false.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call runs first so that Handle is valid for registration; a failed
            // registration is only logged, which leaves the window up but receiving no display
            // changes.
            base.OnHandleCreated(e);
            try
            {
                Guid displayState = GUID_CONSOLE_DISPLAY_STATE;
                // DEVICE_NOTIFY_WINDOW_HANDLE tells Windows the recipient is a window handle, so
                // notifications come as WM_POWERBROADCAST messages to WndProc.
                _displayStateNotification = RegisterPowerSettingNotification(Handle, ref displayState, DEVICE_NOTIFY_WINDOW_HANDLE);
                if (_displayStateNotification == IntPtr.Zero)
                {
                    // GetLastWin32Error holds the native error here because the import sets
                    // SetLastError = true.
                    LOG.Warn($"Registering for the display state notifications failed, error {Marshal.GetLastWin32Error()}");
                }
                else
                {
                    LOG.Info("Registered for the display state notifications");
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to register for the display state notifications :: {ex.Message}");
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            try
            {
                // Unregistering happens while the handle still exists, before the base call;
                // resetting the field to zero keeps a second destroy from unregistering twice.
                if (_displayStateNotification != IntPtr.Zero)
                {
                    UnregisterPowerSettingNotification(_displayStateNotification);
                    _displayStateNotification = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to unregister the display state notifications :: {ex.Message}");
            }
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Only power-setting changes that carry a payload are read; the LParam check keeps
            // PtrToStructure away from a null pointer.
            if (m.Msg == WM_POWERBROADCAST && m.WParam.ToInt64() == PBT_POWERSETTINGCHANGE && m.LParam != IntPtr.Zero)
            {
                POWERBROADCAST_SETTING setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(POWERBROADCAST_SETTING));
                // Other power settings arrive through the same message, so the GUID narrows them
                // to display state. Data is the first four bytes of the payload and is raised
                // unchanged; for example, a display going off arrives as 0.
                if (setting.PowerSetting == GUID_CONSOLE_DISPLAY_STATE)
                {
                    LOG.Debug($"Display state changed to {setting.Data}");
                    MonitorStateEventsHelper.OnMonitorStateChanged(setting.Data);
                }
            }
            // Every message, handled or not, goes on to the base form so default processing still
            // happens.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Mirrors the native layout: a 16-byte GUID, a 4-byte length, then the data at offset 20.
        /// Pack = 4 keeps Data from being realigned.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public int Data;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr handle);
    }
}
