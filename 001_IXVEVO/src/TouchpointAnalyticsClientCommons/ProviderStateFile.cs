using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// The state a provider keeps between runs (for example what it sent last), encrypted in the data folder
    /// and written through <see cref="FileVersioning"/>. Without <c>storeInState</c> the state is neither read
    /// nor written: the collection is a one-off.
    /// </summary>
    public class ProviderStateFile
    {
        public ProviderStateFile(FileInfo file, bool storeInState = true)
        {
            File = file;
            StoreInState = storeInState;
        }

        public FileInfo File { get; }

        public bool StoreInState { get; }

        /// <summary>
        /// The state, or null when there is none (or it is not kept).
        /// </summary>
        public string ReadFile()
        {
            if (!StoreInState || File == null) return null;
            File.Refresh();
            return File.Exists ? FileSystemUtils.ReadLineWithPermission(File, true, true) : null;
        }

        public void WriteToFile(string content)
        {
            if (!StoreInState || File == null) return;
            FileVersioning.Instance.SetString(File, CryptoUtils.EncryptString(content));
        }
    }
}
