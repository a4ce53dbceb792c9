using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.History
{
    /// <summary>
    /// A history file: an encrypted JSON array of items (of <see cref="_itemType"/>, or records holding
    /// them), oldest first. When an append would make the file larger than its maximum size, the oldest
    /// items are dropped.
    /// </summary>
    public class HistoryFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HistoryFile));
        private static readonly object WriteLock = new object();

        protected readonly FileInfo _file;
        protected readonly Type _itemType;
        protected readonly string _identifier;
        protected readonly int _maxFileSize;

        public HistoryFile(string path, Type itemType, string identifier, int maxFileSize)
        {
            _file = new FileInfo(path);
            _itemType = itemType;
            _identifier = identifier;
            _maxFileSize = maxFileSize;
        }

        public FileInfo File => _file;

        /// <summary>
        /// The items of the file; empty when there is none or it cannot be read.
        /// </summary>
        public JArray Read()
        {
            lock (WriteLock)
            {
                return ReadItems();
            }
        }

        public void Append(object item)
        {
            lock (WriteLock)
            {
                JArray items = ReadItems();
                items.Add(item == null ? JValue.CreateNull() : JToken.FromObject(item));
                Directory.CreateDirectory(_file.DirectoryName);
                MakeFileWritable();
                string content = CryptoUtils.EncryptString(items.ToString(Formatting.None));
                while (_maxFileSize > 0 && content.Length > _maxFileSize && items.Count > 1)
                {
                    items.RemoveAt(0);
                    content = CryptoUtils.EncryptString(items.ToString(Formatting.None));
                }
                System.IO.File.WriteAllText(_file.FullName, content);
                _file.Refresh();
                LOG.Debug($"[{_identifier}] {items.Count} item(s) in {_file.FullName}");
            }
        }

        /// <summary>
        /// Makes the file ready to be written: it is not read-only, and it is listed in
        /// <see cref="SerializedCache._tempFiles"/>.
        /// </summary>
        protected virtual void MakeFileWritable()
        {
            _file.Refresh();
            if (_file.Exists && _file.IsReadOnly)
            {
                _file.IsReadOnly = false;
            }
            lock (SerializedCache._tempFiles)
            {
                SerializedCache._tempFiles[_file.FullName] = _file;
            }
        }

        private JArray ReadItems()
        {
            try
            {
                _file.Refresh();
                if (!_file.Exists || _file.Length == 0)
                {
                    return new JArray();
                }
                return JArray.Parse(CryptoUtils.DecryptString(System.IO.File.ReadAllText(_file.FullName)));
            }
            catch (Exception ex)
            {
                LOG.Warn($"[{_identifier}] Unable to read {_file.FullName}, it starts anew :: {ex.Message}");
                return new JArray();
            }
        }
    }
}
