/*
 * Wraps one sample object together with an operation ID and turns both into a single JSON line for
 * PacketPersistor.Save.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings
{
    public class PacketSample
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PacketSample));


        public PacketSample(object sampleToKeep)
        {
            Sample = sampleToKeep;
        }

        public int OperationID
        {
            get; set;
        }

        public object Sample
        {
            get;
        }

        /// <summary>
        /// Serializes the whole object with null members left out, e.g. a null Sample with ID 3
        /// gives {"OperationID":3}; on failure it returns an empty string, which Save treats as
        /// nothing to save.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return JsonConvert.SerializeObject(this, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to serialize sample content. Reason: {e.Message}");
                return string.Empty;
            }

            
        }
    }

}
