using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A V2 monitor plug-in: takes samples of one data class.
    /// </summary>
    public interface IMonitor
    {
        string Name { get; }

        /// <summary>
        /// The key of the data class; when empty, the <see cref="Objects.Attributes.DataClassKey"/>
        /// attribute of <see cref="DataClassType"/> gives it.
        /// </summary>
        string DataClassKey { get; }

        /// <summary>
        /// The type of the samples.
        /// </summary>
        Type DataClassType { get; }

        /// <summary>
        /// Takes one sample (an instance of <see cref="DataClassType"/>); null when there is none.
        /// </summary>
        object Sample();
    }
}
