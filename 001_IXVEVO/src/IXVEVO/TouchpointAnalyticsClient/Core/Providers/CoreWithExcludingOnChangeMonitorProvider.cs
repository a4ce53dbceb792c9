/*
 * Supplies a fixed set of providers from a dictionary keyed by name, removing the names listed to
 * skip and returning the remaining non-null providers as a list. CollectedDataDir points to a JSON
 * Files folder under the common data path and creates it on first access. Every capability flag
 * returns true, and the upload channel is Uploader. LoadProviders removes entries from the very
 * dictionary passed to the constructor, so the removals persist across calls and are seen by
 * anyone else holding that dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    public sealed class CoreWithExcludingOnChangeMonitorProvider : IProviderLoader
    {
        private readonly Dictionary<string, Provider> _providers;
        private readonly HashSet<string> _dcToSkips;
        
        public CoreWithExcludingOnChangeMonitorProvider(Dictionary<string, Provider> providers, IEnumerable<string> dcToSkips)
        {
            _providers = providers;
            // A null skip list becomes an empty set, and duplicate names collapse into one entry.
            _dcToSkips = new HashSet<string>(dcToSkips ?? new string[0]);

        }

        public DirectoryInfo CollectedDataDir
        {
            get
            {
                DirectoryInfo dataFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.CommonDataFolderPath + "\\JSON Files");
                if (!dataFolder.Exists)
                {
                    dataFolder.Create();
                }

                return dataFolder;
            }
        }

        public bool CanWriteInStateFile => true;
        public bool ProcessHistoryFile => true;
        public bool AppendServiceProviders => true;
        public DataUploadChannelType DataUploadChannelType => DataUploadChannelType.Uploader;
        public bool ProcessDatFile => true;
        

        public List<Provider> LoadProviders()
        {
            if (_providers?.Count()<0)
            {
	            return new List<Provider>();
            }
            
            foreach (string providerName in _dcToSkips ?? Enumerable.Empty<string>())
            {
	            try
				{
					if (string.IsNullOrWhiteSpace(providerName))
					{
						continue;
					}
		            // Remove returns false without throwing for a name that is not a key, e.g.
		            // skipping "Foo" when only "Bar" exists changes nothing.
		            _providers.Remove(providerName);
	            }
	            catch (Exception)
	            {
	            }

            }
            // Entries whose provider is null are left out, and a null dictionary yields an empty
            // list.
            return _providers?.Where(item => item.Value != null).Select((item) => item.Value).ToList() ?? new List<Provider>();
        }
    }
}
