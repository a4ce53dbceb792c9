using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json.Linq;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    /// <summary>
    /// What the service has when it starts its orchestrators: the test plug-ins in its Providers folder, a
    /// configuration downloaded before (the bundled one with the test's settings) and a consent configuration.
    /// </summary>
    internal static class ServiceSetup
    {
        private static readonly ConsentConfigurationFile ConsentFile = new ConsentConfigurationFile();

        public static string ProvidersFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Providers");

        /// <summary>Copies the plug-ins (loaded from the test folder first, so the service sees the same types).</summary>
        public static void InstallPlugins()
        {
            Directory.CreateDirectory(ProvidersFolder);
            File.Copy(typeof(TestPlugins.TestLoadMonitor).Assembly.Location, Path.Combine(ProvidersFolder, "TestPlugins.dll"), true);
        }

        /// <summary>The configuration: the bundled one with <paramref name="settings"/> merged in (arrays replaced).</summary>
        public static void Configure(string settings)
        {
            JObject configuration = JObject.Parse(File.ReadAllText(TaConfigDownloader.BundledFilePath));
            configuration.Merge(JObject.Parse(settings), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            Directory.CreateDirectory(Path.GetDirectoryName(TaConfigDownloader.DownloadedFilePath));
            File.WriteAllText(TaConfigDownloader.DownloadedFilePath, CryptoUtils.EncryptString(configuration.ToString()));
            TaConfigDownloader.Instance.Attach(TaConfigurationFile.Instance);
            TaConfigDownloader.Instance.ProcessLocalConfig();
        }

        /// <summary>The consent configuration downloaded before, taken as the service takes it at start.</summary>
        public static void Consent(bool analytics)
        {
            // No deployer left by other tests: a TPM deployer lets only an enrolled device collect.
            IXVEVO.TouchpointAnalyticsClient.Commons.Properties.BaseTouchpointAnalyticsClientPropertiesIni.Deployers = "";
            var downloader = ConsentConfigurationDownloader.Instance;
            Directory.CreateDirectory(Path.GetDirectoryName(downloader.LocalFilePath));
            File.WriteAllText(downloader.LocalFilePath, CryptoUtils.EncryptString(new JObject { ["analyticsConsent"] = analytics, ["deployerConsent"] = true }.ToString()));
            ConsentFile.Attach(NetworkOfficeConsentConfigManager.Instance);
            downloader.Attach(ConsentFile);
            downloader.ProcessLocalConfig();
            downloader.Notify();
        }

        /// <summary>Back to the bundled configuration, without consent configuration.</summary>
        public static void Restore()
        {
            File.Delete(TaConfigDownloader.DownloadedFilePath);
            File.Delete(ConsentConfigurationDownloader.Instance.LocalFilePath);
            TaConfigDownloader.Instance.ProcessLocalConfig();
        }

        /// <summary>An orchestrator of the service (most are internal), by its full name.</summary>
        public static IServiceMonitorOrchestrator Orchestrator(string typeName)
        {
            return (IServiceMonitorOrchestrator)Activator.CreateInstance(typeof(IXVEVO.TouchpointAnalyticsClient.Service.Monitors.MonitorsOrchestrator).Assembly.GetType(typeName, true), true);
        }

        /// <summary>Attaches, loads and starts the orchestrators and notifies them, as the service's start does.</summary>
        public static ServiceMonitorOrchestratorImpl Start(params IServiceMonitorOrchestrator[] orchestrators)
        {
            var host = new ServiceMonitorOrchestratorImpl(new CancellationTokenSource());
            foreach (var orchestrator in orchestrators) host.AttachOrchestrator(orchestrator);
            host.LoadAndStartOrchestrator();
            host.WaitOrchestratorTaskAndNotify();
            return host;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>The records of the Kinesis stream the configuration names (the stand-in server).</summary>
    internal static class KinesisStream
    {
        public static List<string> Records()
        {
            var config = AwsKinesisActivehealthConfigManager.Instance.GetLatestConfig();
            var records = new List<string>();
            using (var client = new AmazonKinesisClient(new BasicAWSCredentials(config.AccessKey, config.SecretKey),
                new AmazonKinesisConfig { ServiceURL = config.ServiceUrl, AuthenticationRegion = config.Region }))
            {
                foreach (var shard in client.ListShards(new ListShardsRequest { StreamName = config.StreamName }).Shards)
                {
                    string iterator = client.GetShardIterator(new GetShardIteratorRequest
                    {
                        StreamName = config.StreamName, ShardId = shard.ShardId, ShardIteratorType = ShardIteratorType.TRIM_HORIZON
                    }).ShardIterator;
                    for (int i = 0; i < 100 && iterator != null; i++)
                    {
                        var response = client.GetRecords(new GetRecordsRequest { ShardIterator = iterator });
                        if (response.Records.Count == 0) break;
                        records.AddRange(response.Records.Select(r => Encoding.UTF8.GetString(r.Data.ToArray())));
                        iterator = response.NextShardIterator;
                    }
                }
            }
            return records;
        }
    }
}
