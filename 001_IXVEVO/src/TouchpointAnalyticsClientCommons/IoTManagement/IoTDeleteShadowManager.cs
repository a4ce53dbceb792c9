/*
 * A single lazily created instance turns a shadow name into a compact JSON request and hands it to
 * IoTPublishEventManager for the "shadow_delete" topic. A blank name is refused before anything is
 * sent. An IoTException from publishing becomes a warning and a false result, so the caller gets
 * true or false.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement
{
    /// <summary>
    /// Deletes the device's named shadows: a request <c>{"shadowName": name}</c> published to the "shadow_delete" topic.
    /// </summary>
    public sealed class IoTDeleteShadowManager
    {
        private const string DeleteShadowTopic = "shadow_delete";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IoTDeleteShadowManager));
        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory is thread-safe, so concurrent first uses of
        /// Instance create one object.
        /// </summary>
        private static readonly Lazy<IoTDeleteShadowManager> _instance = new Lazy<IoTDeleteShadowManager>(() => new IoTDeleteShadowManager());

        private IoTDeleteShadowManager()
        {
        }

        public static IoTDeleteShadowManager Instance => _instance.Value;

        /// <summary>True when the delete request was published.</summary>
        public bool DeleteShadow(string shadowName)
        {
            if (string.IsNullOrWhiteSpace(shadowName))
            {
                LOG.Debug("No shadow name to delete");
                return false;
            }
            try
            {
                // For example, "cfg" becomes the payload {"shadowName":"cfg"}. PublishData is
                // false only for a blank payload, so here true means the broker accepted it.
                return IoTPublishEventManager.Instance.PublishData(new JObject { ["shadowName"] = shadowName }.ToString(Formatting.None), DeleteShadowTopic);
            }
            catch (IoTException ex)
            {
                LOG.Warn($"Unable to delete the shadow '{shadowName}' :: {ex.Message}");
                return false;
            }
        }
    }
}
