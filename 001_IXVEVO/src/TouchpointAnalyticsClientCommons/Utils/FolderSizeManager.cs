using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Keeps a folder (with its sub-folders) within a size in megabytes by deleting its oldest files: made,
    /// it brings the folder down to the size; <see cref="MakeRoomFor"/> leaves room for one more file.
    /// </summary>
    public class FolderSizeManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderSizeManager));
        private readonly DirectoryInfo _folder;
        private readonly long _maxBytes;

        public FolderSizeManager(DirectoryInfo folder, float maxSizeMB)
        {
            _folder = folder;
            _maxBytes = (long)(maxSizeMB * 1024 * 1024);
            Shrink(0);
        }

        public void MakeRoomFor(FileInfo file)
        {
            file.Refresh();
            Shrink(file.Exists ? file.Length : 0);
        }

        private void Shrink(long roomNeeded)
        {
            _folder.Refresh();
            if (!_folder.Exists) return;
            var files = _folder.GetFiles("*", SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).ToList();
            long size = files.Sum(f => f.Length);
            foreach (var file in files)
            {
                if (size + roomNeeded <= _maxBytes) break;
                try
                {
                    long length = file.Length;
                    file.Delete();
                    size -= length;
                    LOG.Debug($"Deleted {file.FullName} to keep {_folder.FullName} within {_maxBytes} bytes");
                }
                catch (Exception ex)
                {
                    LOG.Debug($"Unable to delete {file.FullName} :: {ex.Message}");
                }
            }
        }
    }
}
