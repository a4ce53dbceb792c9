/*
 * Keeps a ConcurrentQueue mirrored to a JSON string array in a file. The constructor reads the
 * file once. Enqueue and TryDequeue first change the in-memory queue and then rewrite the whole
 * file from a snapshot. A failed load or save is only logged, so the queue keeps working in
 * memory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// A queue of strings kept as JSON in a file: it is loaded at construction and saved after each change,
    /// so queued items outlive the process.
    /// </summary>
    public class CachingConcurrentQueue
    {
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly FileInfo _file;
        private readonly ILog _log;
        /// <summary>
        /// Serializes file writes only. Queue operations are outside this lock, so a snapshot may
        /// already include another thread's later change.
        /// </summary>
        private readonly object _fileLock = new object();

        public CachingConcurrentQueue(FileInfo file, ILog log)
        {
            _file = file;
            _log = log;
            try
            {
                string content = FileSystemUtils.ReadLineWithPermission(_file, true, false);
                // Blank file content gives an empty queue instead of a parse error.
                var saved = string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<string[]>(content);
                foreach (string item in saved ?? new string[0])
                {
                    // Items are enqueued in array order, so the file's first element is dequeued
                    // first.
                    _queue.Enqueue(item);
                }
            }
            catch (Exception ex)
            {
                _log?.Warn($"Unable to load the queue {_file?.FullName} :: {ex.Message}");
            }
        }

        /// <summary>
        /// Reflects only the in-memory queue, not the file.
        /// </summary>
        public bool IsEmpty => _queue.IsEmpty;

        public void Enqueue(string item)
        {
            _queue.Enqueue(item);
            Save();
        }

        public bool TryDequeue(out string item)
        {
            bool dequeued = _queue.TryDequeue(out item);
            // The file is rewritten only when an item was actually removed, so polling an empty
            // queue never writes.
            if (dequeued) Save();
            return dequeued;
        }

        private void Save()
        {
            lock (_fileLock)
            {
                // The full queue is serialized each time, so the cost of every change grows with
                // the queue's length.
                if (!FileSystemUtils.WriteLine(_file, JsonConvert.SerializeObject(_queue.ToArray()), false, true, false))
                {
                    _log?.Warn($"Unable to save the queue {_file?.FullName}");
                }
            }
        }
    }
}
