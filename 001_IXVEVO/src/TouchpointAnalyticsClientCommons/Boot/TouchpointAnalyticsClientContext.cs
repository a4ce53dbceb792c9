using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Boot
{
    /// <summary>
    /// What the program found out about itself when it started.
    /// </summary>
    public sealed class TouchpointAnalyticsClientContext
    {
        private static readonly Lazy<TouchpointAnalyticsClientContext> _instance = new Lazy<TouchpointAnalyticsClientContext>(() => new TouchpointAnalyticsClientContext());

        public static TouchpointAnalyticsClientContext Instance => _instance.Value;

        /// <summary>Whether the program runs with administrator rights.</summary>
        public bool Elevated { get; set; }
    }
}
