// Stand-in for the maker's IoT device library and the IoT broker behind it. The broker is a folder:
//   <root>/topics/<topic>/<time>_<id>.json  one file per message published to the topic;
//   <root>/jobs/<jobId>.json                a job document for the device; each one dropped there raises
//                                          JobReceived once and is then moved to <root>/jobs/processed/.
using System;
using System.IO;
using System.Text;

namespace IoTDeviceClient
{
    public class IoTDeviceConnection : IDisposable
    {
        private readonly object _jobLock = new object();
        private FileSystemWatcher _jobWatcher;

        public IoTDeviceConnection(string rootFolder)
        {
            RootFolder = rootFolder;
        }

        public string RootFolder { get; }

        public string JobsFolder => Path.Combine(RootFolder, "jobs");

        /// <summary>A job document arrived for the device.</summary>
        public event EventHandler<IoTJobEventArgs> JobReceived;

        public string TopicFolder(string topic) => Path.Combine(RootFolder, "topics", topic);

        /// <summary>
        /// Publishes the message to the topic. Throws IOException when the broker cannot take it.
        /// </summary>
        public void Publish(string topic, string message)
        {
            if (string.IsNullOrWhiteSpace(topic) || topic.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"Invalid topic '{topic}'");
            }
            string folder = TopicFolder(topic);
            Directory.CreateDirectory(folder);
            string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}";
            string temp = Path.Combine(folder, name + ".tmp");
            File.WriteAllText(temp, message ?? string.Empty, new UTF8Encoding(false));
            File.Move(temp, Path.Combine(folder, name + ".json"));
        }

        /// <summary>
        /// Raises JobReceived for the job documents already waiting, then for each new one.
        /// </summary>
        public void StartJobListener()
        {
            Directory.CreateDirectory(JobsFolder);
            lock (_jobLock)
            {
                if (_jobWatcher == null)
                {
                    _jobWatcher = new FileSystemWatcher(JobsFolder, "*.json");
                    _jobWatcher.Created += (s, e) => ProcessJobs();
                    _jobWatcher.Renamed += (s, e) => ProcessJobs();
                    _jobWatcher.EnableRaisingEvents = true;
                }
            }
            ProcessJobs();
        }

        public void StopJobListener()
        {
            lock (_jobLock)
            {
                _jobWatcher?.Dispose();
                _jobWatcher = null;
            }
        }

        private void ProcessJobs()
        {
            lock (_jobLock)
            {
                foreach (string path in Directory.GetFiles(JobsFolder, "*.json"))
                {
                    string document;
                    try
                    {
                        document = File.ReadAllText(path);
                        string processed = Path.Combine(JobsFolder, "processed");
                        Directory.CreateDirectory(processed);
                        File.Move(path, Path.Combine(processed, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Path.GetFileName(path)}"));
                    }
                    catch (IOException)
                    {
                        continue; // still being written; the next event takes it
                    }
                    JobReceived?.Invoke(this, new IoTJobEventArgs(Path.GetFileNameWithoutExtension(path), document));
                }
            }
        }

        public void Dispose()
        {
            StopJobListener();
        }
    }
}
