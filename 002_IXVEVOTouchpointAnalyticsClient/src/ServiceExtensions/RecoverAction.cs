using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceExtensions
{
    /// <summary>
    /// Tells us what type of action must be taken when a service is failed
    /// </summary>
    public enum RecoverAction
    {
        /// <summary>
        /// No Action
        /// </summary>
        [Description("Take No Action")]
        None = 0,

        /// <summary>
        /// Restart Service
        /// </summary>
        [Description("Restart the Service")]
        Restart = 1,

        /// <summary>
        /// Run Custom Command
        /// </summary>
        [Description("Runs a Program")]
        RunCommand = 3,
    }    
}
