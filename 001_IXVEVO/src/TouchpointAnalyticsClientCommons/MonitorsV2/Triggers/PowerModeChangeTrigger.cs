/*
 * Raises Fired when the system power mode changes to one of the configured modes. The constructor
 * parses the mode list. Start subscribes to the static SystemEvents.PowerModeChanged event and
 * Stop unsubscribes. A shared flag, checked under a lock, keeps repeated calls from subscribing
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// Goes off when the system's power mode changes. The settings list the power modes to react to,
    /// separated by commas ("Resume", "Suspend", "StatusChange"); empty settings react to every change.
    /// </summary>
    public class PowerModeChangeTrigger : Trigger
    {
        private readonly object _lock = new object();
        private bool _started;

        public PowerModeChangeTrigger(string settings) : base(settings)
        {
            // Names are matched without regard to case and trimmed: " resume,Suspend" gives
            // [Resume, Suspend]. An unknown name makes Enum.Parse throw from the constructor. Null
            // settings give an empty list.
            Modes = (settings ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(mode => (PowerModes)Enum.Parse(typeof(PowerModes), mode.Trim(), true))
                .ToList();
        }

        public List<PowerModes> Modes { get; }

        public override void Start()
        {
            lock (_lock)
            {
                if (!_started)
                {
                    SystemEvents.PowerModeChanged += OnPowerModeChanged;
                    _started = true;
                }
            }
        }

        public override void Stop()
        {
            lock (_lock)
            {
                if (_started)
                {
                    SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                    _started = false;
                }
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // An empty list means every mode change fires.
            if (Modes.Count == 0 || Modes.Contains(e.Mode))
            {
                Fire();
            }
        }
    }
}
