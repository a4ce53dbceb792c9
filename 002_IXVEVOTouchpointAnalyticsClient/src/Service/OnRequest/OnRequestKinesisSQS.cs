/*
 * Kinesis version of the upload queue: it fixes the channel to Kinesis, keeps its queue in
 * ExecuterDataDir\kinesis_<request type in lower case>_cache.bin and builds the cloud config for
 * each upload. The base StartUploadFiles calls GetCloudConfig with the partition key chosen for
 * each file.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChange;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Service.OnRequest
{
    public class OnRequestKinesisSQS : AbsDataUploadSQS
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OnRequestKinesisSQS));

        public OnRequestKinesisSQS(IOnRequestDataCollection requestTypeInstance, IOnRequestConfig config) : base(LOG, config)
        {
            DataCollectionType = requestTypeInstance;
            BinFilePath = new FileInfo(DataCollectionType.ExecuterDataDir.FullName + @"\kinesis_" + DataCollectionType.RequestType.ToString().ToLower() + "_cache.bin");
        }

        public override IOnRequestDataCollection DataCollectionType { get; protected set; }
        public override FileInfo BinFilePath { get; protected set; }

        protected override DataUploadChannelType ChannelType
        {
            get
            {
                return DataUploadChannelType.Kinesis;
            }
        }

        /// <summary>
        /// Fetches the latest Kinesis config and passes PartitionKeyHelper.SetPartitionKey a single
        /// supplier that returns partitionKeys. It locks on this instance, so concurrent calls on
        /// one instance run one at a time. The result is the object from GetLatestConfig after
        /// SetPartitionKey has run on it.
        /// </summary>
        public AbsAwsKinesisCloudConfig GetCloudConfig(string partitionKeys)
        {
            lock (this)
            {
                var config = AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig();
                List<Func<string>> partitionKeysWhenNull = new List<Func<string>> { () => { return partitionKeys; } };
                PartitionKeyHelper.SetPartitionKey(config, partitionKeysWhenNull, LogManager.GetLogger(typeof(AbsDataUploadSQS)));

                return config;
            }
        }
    }
}
