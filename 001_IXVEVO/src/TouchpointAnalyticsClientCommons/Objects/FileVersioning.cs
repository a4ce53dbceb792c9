using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Writes the client's own files; the files written in a transaction get their hashes recorded in the
    /// <see cref="HashStore"/> when it is committed.
    /// </summary>
    public class FileVersioning
    {
        private static readonly FileVersioning _instance = new FileVersioning();
        private readonly HashSet<string> _written = new HashSet<string>();

        public static FileVersioning Instance => _instance;

        public void BeginTransaction()
        {
            lock (_written) _written.Clear();
        }

        public void SetString(FileInfo file, string content)
        {
            Directory.CreateDirectory(file.DirectoryName);
            File.WriteAllText(file.FullName, content);
            Track(file);
        }

        /// <summary>
        /// Makes the content the file's new version: the file holds the last appended string only.
        /// </summary>
        public void AppendString(FileInfo file, string content)
        {
            SetString(file, content);
        }

        /// <summary>
        /// Records the written files' hashes and saves the hash store.
        /// </summary>
        public void Commit()
        {
            lock (_written)
            {
                foreach (string path in _written) HashStore.Instance.Update(path);
                _written.Clear();
            }
            HashStore.Instance.Save();
        }

        internal void Track(FileInfo file)
        {
            lock (_written) _written.Add(file.FullName);
        }
    }
}
