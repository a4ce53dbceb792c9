using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    /// <summary>
    /// What the on-request executers need from the machine: a configuration, a TPM deployer and the analytics consent
    /// (from the cloud stand-in); and where their uploads land: the Kinesis stand-in and the IoT stand-in's topics.
    /// </summary>
    internal static class OnRequestEnvironment
    {
        public static string BrokerFolder => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "IoTBroker");

        /// <summary>
        /// Takes the bundled configuration with <paramref name="sections"/> merged in, as the service takes a new one, on a
        /// device deployed by TPM with the analytics consent.
        /// </summary>
        public static void Configure(string sections)
        {
            var config = JObject.Parse(File.ReadAllText(TaConfigDownloader.BundledFilePath));
            config.Merge(JObject.Parse(sections), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            TaConfigurationFile.Instance._jsonObject = config;
            BaseTouchpointAnalyticsClientPropertiesIni.Deployers = "TPM";
            BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = true;
            if (!NetworkOfficeConsentConfigManager.Instance.AnalyticsConsent)
            {
                var consent = new ConsentConfigurationFile();
                consent.Attach(NetworkOfficeConsentConfigManager.Instance);
                ConsentConfigurationDownloader.Instance.Attach(consent);
                Assert.True(ConsentConfigurationDownloader.Instance.DownloadConsentConfig());
                ConsentConfigurationDownloader.Instance.Notify();
            }
            TaConfigurationFile.Instance.Notify();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(500);
            }
            return true;
        }

        /// <summary>The records of the Kinesis stream the configuration names.</summary>
        public static List<string> KinesisRecords()
        {
            var kinesis = TaConfigurationFile.Instance._jsonObject.SelectToken("cloud.kinesis.activehealth");
            var clientConfig = new AmazonKinesisConfig { ServiceURL = (string)kinesis["serviceUrl"], AuthenticationRegion = (string)kinesis["region"] };
            string stream = (string)kinesis["streamName"];
            var records = new List<string>();
            using (var client = new AmazonKinesisClient(new BasicAWSCredentials((string)kinesis["accessKey"], (string)kinesis["secretKey"]), clientConfig))
            {
                try
                {
                    foreach (var shard in client.DescribeStream(new DescribeStreamRequest { StreamName = stream }).StreamDescription.Shards)
                    {
                        string iterator = client.GetShardIterator(new GetShardIteratorRequest
                        {
                            StreamName = stream, ShardId = shard.ShardId, ShardIteratorType = ShardIteratorType.TRIM_HORIZON
                        }).ShardIterator;
                        for (var page = client.GetRecords(new GetRecordsRequest { ShardIterator = iterator }); page.Records.Count > 0;
                             page = client.GetRecords(new GetRecordsRequest { ShardIterator = page.NextShardIterator }))
                        {
                            records.AddRange(page.Records.Select(r => Encoding.UTF8.GetString(r.Data.ToArray())));
                        }
                    }
                }
                catch (ResourceNotFoundException)
                {
                }
            }
            return records;
        }

        /// <summary>The messages published to the topic of the IoT stand-in, oldest first.</summary>
        public static List<JObject> IoTMessages(string topic)
        {
            var folder = new DirectoryInfo(Path.Combine(BrokerFolder, "topics", topic));
            return folder.Exists ? folder.GetFiles("*.json").OrderBy(f => f.Name).Select(f => JObject.Parse(File.ReadAllText(f.FullName))).ToList() : new List<JObject>();
        }

        /// <summary>Drops a job document into the IoT stand-in's jobs folder.</summary>
        public static void DropJob(string jobId, JObject document)
        {
            string jobs = Path.Combine(BrokerFolder, "jobs");
            Directory.CreateDirectory(jobs);
            File.WriteAllText(Path.Combine(jobs, jobId + ".tmp"), document.ToString());
            File.Move(Path.Combine(jobs, jobId + ".tmp"), Path.Combine(jobs, jobId + ".json"));
        }

        /// <summary>Copies the test plug-ins into the folder a program reads them from.</summary>
        public static void InstallPlugins(string folder)
        {
            Directory.CreateDirectory(folder);
            string source = typeof(TestPlugins.OnRequestTestJobExecuter).Assembly.Location;
            string target = Path.Combine(folder, Path.GetFileName(source));
            // A new file in place of the old one: a program may have the old one loaded.
            File.Copy(source, target + ".tmp", true);
            File.Delete(target);
            File.Move(target + ".tmp", target);
        }
    }
}
