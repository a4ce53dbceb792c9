using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// The loader of a run that collects nothing (the Core's --onEnrollment run): no provider, and nothing
    /// kept or appended.
    /// </summary>
    public class NoDataCollectionProviderLoader : IProviderLoader
    {
        public DirectoryInfo CollectedDataDir => new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files"));

        public bool CanWriteInStateFile => false;

        public bool ProcessHistoryFile => false;

        public bool AppendServiceProviders => false;

        public DataUploadChannelType DataUploadChannelType => DataUploadChannelType.OnEnroll;

        public bool ProcessDatFile => false;

        public List<Provider> LoadProviders() => new List<Provider>();
    }
}
