/*
 * Used together, these pieces give a test its input and its evidence. MakeInstall builds a
 * throwaway copy of the bin folder whose bundled configuration is changed and also points at a
 * file copy of itself. Start, Run and Harness launch an exe from such a folder. The LogLength and
 * KinesisRecords values a test reads before a run are passed afterwards to LogSince and
 * KinesisRecordsSince to isolate what the run added. The data folder, the log and the downloaded
 * configuration files are shared by every install, so RemoveInstall drops the downloaded
 * configuration again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Core
{
    /// <summary>
    /// Starts the Core (TouchpointAnalyticsClient.exe, as a user would) or CoreHarness.exe (the same Main past the
    /// DLL hash check) under Mono, and reads back what they leave: the log, the Kinesis stream of moto_server.
    /// </summary>
    internal static class CoreRunner
    {
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;
        public static string DataFolder => TouchpointAnalyticsClientConstants.CommonDataFolderPath;
        public static string JsonFolder => Path.Combine(DataFolder, "JSON Files");
        public static string LogFile => Path.Combine(DataFolder, "Logs", "TouchpointAnalyticsClient.log");

        public static Process Start(string folder, string exe, string args, IDictionary<string, string> env = null, Action<string> output = null)
        {
            // Only the exe path is quoted, so a folder with spaces stays one argument; args are
            // appended as given, so the caller quotes them.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, exe)}\" {args}")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Lets Mono resolve Windows-style paths; caller entries are applied after it and can
            // override it.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var pair in env ?? new Dictionary<string, string>()) info.EnvironmentVariables[pair.Key] = pair.Value;
            var process = Process.Start(info);
            // A null Data marks the end of output and is not passed on; stderr is read and dropped
            // so neither pipe fills and blocks the child.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output?.Invoke(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Runs to the end (bounded) and gives the exit code.</summary>
        public static int Run(string folder, string exe, string args, IDictionary<string, string> env = null)
        {
            using (var process = Start(folder, exe, args, env))
            {
                try
                {
                    // Gives the process 180000 ms, three minutes; past that the assertion fails
                    // the test.
                    Assert.True(process.WaitForExit(180000), $"{exe} {args} did not end");
                    // The parameterless wait after a timed one also waits for the redirected
                    // output handlers to drain.
                    process.WaitForExit();
                    return process.ExitCode;
                }
                finally
                {
                    // Runs when the assertion throws too, so a hung process does not outlive the
                    // test.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        /// <summary>
        /// With no folder, runs from the test bin folder itself rather than an install.
        /// </summary>
        public static int Harness(string args, string folder = null, IDictionary<string, string> env = null) =>
            Run(folder ?? Bin, "CoreHarness.exe", args, env);

        /// <summary>
        /// Zero when no log exists yet; meant as the later argument to LogSince.
        /// </summary>
        public static long LogLength => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        /// <summary>The Core log written since <paramref name="from"/> (a former <see cref="LogLength"/>).</summary>
        public static string LogSince(long from)
        {
            if (!File.Exists(LogFile)) return string.Empty;
            // The share flags let the file be opened while a running Core still writes or rolls
            // it.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A log now shorter than from was replaced, so it is read whole: from 5000 with
                // length 1200 reads all 1200 bytes.
                stream.Position = stream.Length >= from ? from : 0;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// A folder laid out as the Core's (copied from the test bin folder) with the provider plug-ins in
        /// Providers, whose configuration address points at a copy of the configuration with
        /// <paramref name="change"/> applied. The configuration downloaded before is dropped, so that this one is taken.
        /// </summary>
        public static string MakeInstall(Action<JObject> change)
        {
            // A new folder per call, so installs of one test run never collide.
            string folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Providers"));
            // Only top-level files with these extensions are copied; subfolders of bin are not.
            foreach (var file in new DirectoryInfo(Bin).GetFiles().Where(f => new[] { ".dll", ".exe", ".config", ".json" }.Contains(f.Extension)))
            {
                file.CopyTo(Path.Combine(folder, file.Name));
            }
            File.Copy(typeof(TestPlugins.CoreTestProvider).Assembly.Location, Path.Combine(folder, "Providers", "TestPlugins.dll"));

            string bundled = Path.Combine(folder, "TouchpointAnalyticsClient.config.json");
            var cloud = JObject.Parse(File.ReadAllText(bundled));
            string cloudCopy = Path.Combine(folder, "cloud-configuration.json");
            // Set before change runs, so change may still replace the address.
            cloud["cloud"]["configurationUrl"] = new Uri(cloudCopy).AbsoluteUri;
            change(cloud);
            File.WriteAllText(cloudCopy, cloud.ToString());
            // The install's bundled file and its copy hold the same changed JSON.
            File.WriteAllText(bundled, cloud.ToString());
            // The downloaded files live in the shared configuration folder, not in the install, so
            // this affects every install.
            ForgetDownloadedConfiguration();
            return folder;
        }

        /// <summary>Drops the downloaded configurations, so that the next start takes the bundled one again.</summary>
        public static void ForgetDownloadedConfiguration()
        {
            // Files that are absent are skipped.
            foreach (string name in new[] { "TouchpointAnalyticsClient.config.dat", "ConsentConfiguration.dat" })
            {
                string path = Path.Combine(TouchpointAnalyticsClientConstants.ConfigurationFolder, name);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        public static void RemoveInstall(string folder)
        {
            // A null or missing folder is accepted; the downloaded configuration is dropped either
            // way.
            if (folder != null && Directory.Exists(folder)) Directory.Delete(folder, true);
            ForgetDownloadedConfiguration();
        }

        /// <summary>Every record of the Kinesis stream the bundled configuration names (none when it doesn't exist yet).</summary>
        public static List<string> KinesisRecords()
        {
            // Reads the bin folder's bundled configuration, so a kinesis change made through
            // MakeInstall is not seen here.
            var kinesis = JObject.Parse(File.ReadAllText(Path.Combine(Bin, "TouchpointAnalyticsClient.config.json")))["cloud"]["kinesis"]["activehealth"];
            string stream = (string)kinesis["streamName"];
            var config = new AmazonKinesisConfig { ServiceURL = (string)kinesis["serviceUrl"], AuthenticationRegion = (string)kinesis["region"] };
            var records = new List<string>();
            using (var client = new AmazonKinesisClient(new BasicAWSCredentials((string)kinesis["accessKey"], (string)kinesis["secretKey"]), config))
            {
                List<Shard> shards;
                try
                {
                    // A stream that does not exist yet yields no records instead of an error.
                    shards = client.DescribeStream(new DescribeStreamRequest { StreamName = stream }).StreamDescription.Shards ?? new List<Shard>();
                }
                catch (ResourceNotFoundException)
                {
                    return records;
                }
                foreach (var shard in shards)
                {
                    // TRIM_HORIZON starts at the oldest kept record, so every call reads the whole
                    // stream again.
                    string iterator = client.GetShardIterator(new GetShardIteratorRequest
                    {
                        StreamName = stream, ShardId = shard.ShardId, ShardIteratorType = ShardIteratorType.TRIM_HORIZON
                    }).ShardIterator;
                    while (iterator != null)
                    {
                        var response = client.GetRecords(new GetRecordsRequest { ShardIterator = iterator, Limit = 10000 });
                        // An empty page ends the shard, since an open shard keeps handing back a
                        // next iterator.
                        if (response.Records == null || response.Records.Count == 0) break;
                        records.AddRange(response.Records.Select(r => Encoding.UTF8.GetString(r.Data.ToArray())));
                        iterator = response.NextShardIterator;
                    }
                }
            }
            return records;
        }

        /// <summary>The records put in the stream since <paramref name="before"/> was read.</summary>
        public static List<string> KinesisRecordsSince(List<string> before)
        {
            var records = KinesisRecords();
            // List.Remove drops one equal record per entry, so duplicates count: before [a, b],
            // now [a, b, a, c] gives [a, c].
            foreach (string record in before) records.Remove(record);
            return records;
        }
    }
}
