using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// Gives the providers of a collection run and how their data is to be handled.
    /// </summary>
    public interface IProviderLoader
    {
        /// <summary>The folder the collected data files are written to.</summary>
        DirectoryInfo CollectedDataDir { get; }

        /// <summary>Whether the providers keep their state (what they sent) after the run.</summary>
        bool CanWriteInStateFile { get; }

        /// <summary>Whether the collected data is also kept in the history files.</summary>
        bool ProcessHistoryFile { get; }

        /// <summary>Whether the data files the service left in <see cref="CollectedDataDir"/> go out with the run's files.</summary>
        bool AppendServiceProviders { get; }

        DataUploadChannelType DataUploadChannelType { get; }

        /// <summary>Whether the providers' state files are read, so that only new records are handed on.</summary>
        bool ProcessDatFile { get; }

        List<Provider> LoadProviders();
    }
}
