/*
 * Wraps the configuration document the downloader publishes, offers typed reads over it, and
 * passes each new document on to its own subscribers. Every read goes through Read, which resolves
 * a dotted path and treats a missing path, a JSON null or a malformed path as null. Until the
 * first document arrives, all reads return null or the type's default.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The client's JSON configuration. It takes the document each time <see cref="TaConfigDownloader"/>
    /// has one, then notifies its own subscribers. Values are read by dotted paths, e.g. "general.isShuttingDown".
    /// </summary>
    public class TaConfigurationFile : Publisher<TaConfigurationFile>, ISubscriber<TaConfigDownloader>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaConfigurationFile));
        private static readonly Lazy<TaConfigurationFile> _instance = new Lazy<TaConfigurationFile>(() => new TaConfigurationFile());

        public static TaConfigurationFile Instance => _instance.Value;

        public JObject _jsonObject;

        /// <summary>
        /// A notification without a document keeps the previous one and does not notify again.
        /// </summary>
        public void Notified(IPublisher<TaConfigDownloader> publisher)
        {
            JObject configuration = (publisher as TaConfigDownloader)?.Configuration;
            if (configuration == null) return;
            _jsonObject = configuration;
            Notify();
        }

        private JToken Read(string path)
        {
            try
            {
                JToken token = _jsonObject?.SelectToken(path);
                // A present but null value, such as "timeout": null, reads the same as an absent
                // key.
                return token == null || token.Type == JTokenType.Null ? null : token;
            }
            catch (Exception ex)
            {
                LOG.Debug($"Unable to read {path} :: {ex.Message}");
                return null;
            }
        }

        private T? ReadValue<T>(string path) where T : struct
        {
            try
            {
                JToken token = Read(path);
                // A value that cannot convert to T gives null rather than an exception, for
                // example an object read with ReadInt.
                return token == null ? (T?)null : token.ToObject<T>();
            }
            catch (Exception ex)
            {
                LOG.Debug($"Value of {path} is not a {typeof(T).Name} :: {ex.Message}");
                return null;
            }
        }

        public bool? ReadBool(string path) => ReadValue<bool>(path);

        public int? ReadInt(string path) => ReadValue<int>(path);

        public float? ReadFloat(string path) => ReadValue<float>(path);

        /// <summary>
        /// A string value comes back as its text; an object or array comes back as its JSON text.
        /// </summary>
        public string ReadString(string path) => Read(path)?.ToString();

        public object ReadObject(string path) => Read(path);

        /// <summary>
        /// Unlike ReadValue, this catches no conversion failures, so they reach the caller.
        /// </summary>
        public T ReadObject<T>(string path)
        {
            JToken token = Read(path);
            return token == null ? default(T) : token.ToObject<T>();
        }

        /// <summary>
        /// A missing or null path gives a null list, not an empty one.
        /// </summary>
        public List<T> ReadList<T>(string path) => ReadObject<List<T>>(path);

        public HashSet<T> ReadHashset<T>(string path) => ReadObject<HashSet<T>>(path);
    }
}
