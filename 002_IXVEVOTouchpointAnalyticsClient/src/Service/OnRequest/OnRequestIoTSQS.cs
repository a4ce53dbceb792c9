/*
 * IoT version of the upload queue: it fixes the channel to IoT and keeps its queue file at
 * ExecuterDataDir\iot_<request type in lower case>_cache.bin. GetInstance creates it through the
 * internal constructor, and the base class does all queueing and uploading.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnRequest
{
    public class OnRequestIoTSQS : AbsDataUploadSQS
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnRequestIoTSQS));

        internal OnRequestIoTSQS(IOnRequestDataCollection requestTypeInstance, IOnRequestConfig config) : base(LOG, config)
        {
            DataCollectionType = requestTypeInstance;
            // The Kinesis subclass uses a 'kinesis_' prefix in the same folder, so the two
            // channels for one request type keep separate queue files.
            BinFilePath = new FileInfo(requestTypeInstance.ExecuterDataDir.FullName + @"\iot_" + requestTypeInstance.RequestType.ToString().ToLower() + "_cache.bin");
        }

        protected override IXVEVO.TouchpointAnalyticsClient.Commons.DataUploadChannelType ChannelType
        {
            get
            {
                return DataUploadChannelType.IoT;
            }
        }
        public override IOnRequestDataCollection DataCollectionType { get; protected set; }
        public override FileInfo BinFilePath { get; protected set; }
    }
}
