/*
 * Polls the agent's registry enrollment flag and the device's tenant ID on a thread-pool timer and
 * turns their changes into events. RegisterEvents starts the timer with an immediate first check,
 * and UnRegisterEvents stops it and forgets the last status. Each tick runs CheckForChanges under
 * the same lock as those two calls, so checks never overlap each other or a start or stop, and
 * both events are raised while that lock is held.
 */
using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// Watches the device-management agent: its "DeviceEnrolled" registry value and the device's tenant ID.
    /// Once registered it looks every <see cref="PollPeriod"/>; it raises <see cref="DeviceEnrollmentEvent"/> with
    /// the status on its first look and whenever the status changes, and <see cref="TenantIdChangeEvent"/> when
    /// the tenant ID differs from the one it saw before.
    /// </summary>
    public sealed class OnEnrollmentEventHandler : ITechpulseData
    {
        private const string AgentKeyPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        private const string DeviceEnrolledValue = "DeviceEnrolled";
        private static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(30);
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnEnrollmentEventHandler));
        private static readonly Lazy<OnEnrollmentEventHandler> _instance = new Lazy<OnEnrollmentEventHandler>(() => new OnEnrollmentEventHandler());

        private readonly object _opsMutex = new object();
        private readonly Timer _timer;
        /// <summary>
        /// Null means nothing has been seen since the last registration, so the first check always
        /// raises the status, true or false.
        /// </summary>
        private bool? _lastEnrollmentStatus;
        /// <summary>
        /// This is null only before the very first check, and that check records the tenant without
        /// raising a change.
        /// </summary>
        private string _lastTenantId;

        private OnEnrollmentEventHandler()
        {
            // The timer is created stopped and fires only after RegisterEvents sets a period.
            _timer = new Timer(_ => CheckForChanges(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public static OnEnrollmentEventHandler Instance => _instance.Value;

        public event EventHandler<DeviceEnrollmentStatusEvent> DeviceEnrollmentEvent;

        public event EventHandler<TenantIdChangeStatusEvent> TenantIdChangeEvent;

        /// <summary>
        /// True when the agent's "DeviceEnrolled" value reads "True" (in any case).
        /// </summary>
        public bool GetCurrentEnrollmentStatus()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgentKeyPath))
                {
                    // A missing key or value gives null and so false, and a value such as "1"
                    // fails to parse and also reads as not enrolled.
                    return bool.TryParse(key?.GetValue(DeviceEnrolledValue)?.ToString()?.Trim(), out bool enrolled) && enrolled;
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to read the enrollment status :: {ex.Message}");
                return false;
            }
        }

        public bool RegisterEvents()
        {
            lock (_opsMutex)
            {
                // A due time of zero runs the first check at once, then every 30 seconds, and
                // calling this again restarts that schedule.
                _timer.Change(TimeSpan.Zero, PollPeriod);
                return true;
            }
        }

        public bool UnRegisterEvents()
        {
            lock (_opsMutex)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                // The tenant ID is kept, so a tenant switch while stopped is still reported on the
                // next start.
                _lastEnrollmentStatus = null;
                return true;
            }
        }

        private void CheckForChanges()
        {
            // A tick that finds the lock held is skipped rather than queued, so slow registry
            // reads never stack up checks.
            if (!Monitor.TryEnter(_opsMutex))
            {
                return;
            }
            try
            {
                bool enrolled = GetCurrentEnrollmentStatus();
                if (_lastEnrollmentStatus != enrolled)
                {
                    LOG.Info($"Device enrollment status :: {enrolled}");
                    _lastEnrollmentStatus = enrolled;
                    DeviceEnrollmentEvent?.Invoke(this, new DeviceEnrollmentStatusEvent(enrolled));
                }

                // A lost tenant ID becomes empty, so going from "abc" to none raises a change with
                // an empty ID.
                string tenantId = this.GetTenantID(LOG) ?? string.Empty;
                // The comparison ignores case, so "ABC" after "abc" raises nothing.
                bool tenantChanged = _lastTenantId != null && !string.Equals(_lastTenantId, tenantId, StringComparison.OrdinalIgnoreCase);
                _lastTenantId = tenantId;
                if (tenantChanged)
                {
                    TenantIdChangeEvent?.Invoke(this, new TenantIdChangeStatusEvent(tenantId, true));
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error while checking the enrollment status :: {ex.Message}");
            }
            finally
            {
                Monitor.Exit(_opsMutex);
            }
        }
    }
}
