using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// Something that tells a monitor group when to act. <see cref="Fired"/> is raised each time it
    /// goes off between <see cref="Start"/> and <see cref="Stop"/>.
    /// </summary>
    public abstract class Trigger
    {
        protected Trigger(string settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// The trigger's settings as written in the configuration.
        /// </summary>
        public string Settings { get; }

        public event EventHandler Fired;

        public abstract void Start();

        public abstract void Stop();

        protected void Fire()
        {
            Fired?.Invoke(this, EventArgs.Empty);
        }
    }
}
