/*
 * Puts records into one Kinesis stream through an AWS SDK client built once per sender from the
 * configuration's keys and either its service URL or its region. Before each put, EnsureStream
 * checks a process-wide set of streams already known to exist. A stream not yet in it is
 * described; if it is missing, it is created with one shard and polled until active. The stream is
 * remembered only after that check succeeds, so a failed or timed-out check runs again on the next
 * put.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Puts records into the Kinesis stream a <see cref="AbsAwsKinesisCloudConfig"/> names, creating the
    /// stream (one shard) when it does not exist yet.
    /// </summary>
    public sealed class KinesisRecordSender : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(KinesisRecordSender));
        /// <summary>
        /// Static, so it is shared by every sender in the process. It is keyed by service URL and
        /// stream name, not region, and only the presence of a key matters.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> ReadyStreams = new ConcurrentDictionary<string, bool>();
        private static readonly TimeSpan StreamCreationTimeout = TimeSpan.FromSeconds(30);

        private readonly AbsAwsKinesisCloudConfig _config;
        private readonly AmazonKinesisClient _client;

        public KinesisRecordSender(AbsAwsKinesisCloudConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            var clientConfig = new AmazonKinesisConfig();
            if (!string.IsNullOrWhiteSpace(config.ServiceUrl))
            {
                clientConfig.ServiceURL = config.ServiceUrl;
                clientConfig.AuthenticationRegion = config.Region;
            }
            else
            {
                clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(config.Region);
            }
            _client = new AmazonKinesisClient(new BasicAWSCredentials(config.AccessKey, config.SecretKey), clientConfig);
        }

        /// <summary>Puts one record; returns its sequence number.</summary>
        public string Put(string data, string partitionKey)
        {
            EnsureStream();
            // The record holds the UTF-8 bytes of the data. The memory stream is released once the
            // call returns.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                var response = _client.PutRecord(new PutRecordRequest
                {
                    StreamName = _config.StreamName,
                    PartitionKey = partitionKey,
                    Data = stream
                });
                LOG.Debug($"Record {response.SequenceNumber} put in {_config} (shard {response.ShardId})");
                return response.SequenceNumber;
            }
        }

        private void EnsureStream()
        {
            string key = _config.ServiceUrl + "|" + _config.StreamName;
            // A present key means an earlier check in this process succeeded, so no service call
            // is made.
            if (ReadyStreams.ContainsKey(key)) return;
            try
            {
                // Called only for its exception. Any exception other than
                // ResourceNotFoundException goes up to Put's caller, and the stream stays
                // unrecorded.
                _client.DescribeStream(new DescribeStreamRequest { StreamName = _config.StreamName });
            }
            catch (ResourceNotFoundException)
            {
                LOG.Info($"Creating {_config}");
                try
                {
                    // ResourceInUseException means the stream already exists or is being created,
                    // so the code still waits below for it to turn active.
                    _client.CreateStream(new CreateStreamRequest { StreamName = _config.StreamName, ShardCount = 1 });
                }
                catch (ResourceInUseException)
                {
                    // Made meanwhile by another uploader.
                }
                // Polls every 500 ms against a 30 s deadline, so about 60 describes happen before
                // the TimeoutException.
                var deadline = DateTime.UtcNow + StreamCreationTimeout;
                while (_client.DescribeStream(new DescribeStreamRequest { StreamName = _config.StreamName })
                           .StreamDescription.StreamStatus != StreamStatus.ACTIVE)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException($"{_config} did not become active");
                    Thread.Sleep(500);
                }
            }
            ReadyStreams[key] = true;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
