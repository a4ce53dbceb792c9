/*
 * Stores a monitor's samples in a JSON history file named after the monitor, inside a MonitorsV2
 * subfolder of the history folder. It marks that file writable by registering it in the shared
 * SerializedCache temporary file table.
 */
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2
{
    internal class MonitorHistoryFile : HistoryFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorHistoryFile));

        /// <summary>
        /// The full path passed to the constructor.
        /// </summary>
        public readonly string SampleFile = string.Empty;

        protected MonitorHistoryFile(string path, System.Type itemType, string identifier, int maxFileSize) : base(path, itemType, identifier, maxFileSize)
        {
            SampleFile = path;
        }

        /// <summary>
        /// The default maxFileSize of 10485760 bytes is 10 MiB. The monitor's name serves as both
        /// the file name and the log identifier, and its DataClassType serves as the item type.
        /// </summary>
        public static MonitorHistoryFile FileForMonitor(IMonitor monitor, int maxFileSize = 10485760)
        {
            return new MonitorHistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "MonitorsV2", monitor.Name + ".json"), monitor.DataClassType, monitor.Name, maxFileSize);
        }

        protected override void MakeFileWritable()
        {
            LOG.DebugFormat("[{0}] Making file {1} writable...", _identifier, _file.FullName);
            // The table is locked because it is shared static state. A file already present as a
            // value is left as it is; otherwise it is added under its full path.
            lock (SerializedCache._tempFiles)
            {
                if (SerializedCache._tempFiles.ContainsValue(_file))
                {
                    LOG.DebugFormat("[{0}] File was already writable", _identifier);
                }
                else
                {
                    SerializedCache._tempFiles[_file.FullName] = _file;
                    LOG.DebugFormat("[{0}] File is now writable: {1}", _identifier, _file.FullName);
                }
            }
        }
    }
}
