using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// One record of a data class, as a provider collects it; serialized with Json.NET into the
    /// collection files.
    /// </summary>
    public abstract class DataClass
    {
        public abstract string ClassVersion { get; }

        /// <summary>When the record was collected.</summary>
        public virtual DateTime DateTime { get; set; }

        /// <summary>The number of the record among those of its kind ("I" in the files).</summary>
        [Newtonsoft.Json.JsonProperty("I")]
        public int Instance { get; set; }
    }
}
