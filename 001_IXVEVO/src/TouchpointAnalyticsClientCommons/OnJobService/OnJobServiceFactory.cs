using System;
using System.Threading.Tasks;
using IoTDeviceClient;
using IXVEVO.TouchpointAnalyticsClient.Commons.IoTManagement;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnJobService
{
    /// <summary>
    /// The cloud jobs the device receives over IoT, handed to <see cref="OneTimeJobHandler"/> or
    /// <see cref="ScheduledJobHandler"/>. A job arrives as a shadow document
    /// <c>{"shadowName": ..., "state": {"desired": {"id": ..., "jobType": ..., "serviceKey": ..., ...}}}</c> (the job id
    /// defaults to the job's name at the broker, the shadow name to the job id): a desired state with a "schedule" is a
    /// scheduled job (its document gets the shadow name), any other one a one-time job, and a null desired state
    /// withdraws the one-time job of that id (a top-level "jobId", else the job's name at the broker).
    /// </summary>
    public sealed class OnJobServiceFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnJobServiceFactory));
        private static readonly Lazy<OnJobServiceFactory> _instance = new Lazy<OnJobServiceFactory>(() => new OnJobServiceFactory());
        private readonly object _lock = new object();
        private IoTDeviceConnection _connection;

        private OnJobServiceFactory()
        {
            OneTimeJobHandler = new OneTimeJobHandler();
            ScheduledJobHandler = new ScheduledJobHandler();
        }

        public static OnJobServiceFactory Instance => _instance.Value;

        public OneTimeJobHandler OneTimeJobHandler { get; }

        public ScheduledJobHandler ScheduledJobHandler { get; }

        /// <summary>Listens for the jobs of the IoT broker (once).</summary>
        internal void StartListening()
        {
            lock (_lock)
            {
                if (_connection != null) return;
                try
                {
                    var connection = IoTPublishEventManager.Connect();
                    connection.JobReceived += (sender, e) => Task.Run(() => OnJobReceived(e));
                    connection.StartJobListener();
                    _connection = connection;
                    LOG.Info($"Listening for IoT jobs in [{connection.JobsFolder}]");
                }
                catch (Exception ex)
                {
                    LOG.Warn($"Unable to listen for IoT jobs :: {ex.Message}");
                }
            }
        }

        private void OnJobReceived(IoTJobEventArgs e)
        {
            try
            {
                JObject document = JObject.Parse(e.Document);
                if (document["state"]?["desired"] is JObject desired)
                {
                    string jobId = desired.Value<string>("id") ?? e.JobId;
                    string shadowName = document.Value<string>("shadowName") ?? jobId;
                    if (desired["id"] == null) desired["id"] = jobId;
                    if (desired["schedule"] != null)
                    {
                        if (desired["shadowName"] == null) desired["shadowName"] = shadowName;
                        ScheduledJobHandler.OnJob(desired.ToString(Newtonsoft.Json.Formatting.None));
                    }
                    else
                    {
                        OneTimeJobHandler.OnJob(shadowName, jobId, desired);
                    }
                }
                else
                {
                    string jobId = document.Value<string>("jobId") ?? e.JobId;
                    OneTimeJobHandler.OnDispatch(document.Value<string>("shadowName") ?? jobId, jobId);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to handle the IoT job {e.JobId} :: {ex.Message}");
            }
        }
    }
}
