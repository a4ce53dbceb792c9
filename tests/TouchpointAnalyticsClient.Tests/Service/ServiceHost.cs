using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Service;
using TaService = IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Service
{
    /// <summary>
    /// The service exe started from the test bin folder as the README starts it
    /// (MONO_IOMAP=all xvfb-run -a mono-service --no-daemon -l:&lt;lock&gt; TouchpointAnalyticsClientService.exe),
    /// its log read from where it stood at the start, and SIGTERM sent as a service stop.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        public static string DataFolder => TouchpointAnalyticsClientConstants.CommonDataFolderPath;
        public static string ServiceLogPath => Path.Combine(DataFolder, "Logs", "TouchpointAnalyticsClientService.log");

        private readonly Process _xvfbRun;
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "ta-svc-" + Guid.NewGuid().ToString("N") + ".lock");
        private readonly long _logStart = LogLength();

        public int Pid { get; }

        public ServiceHost()
        {
            // The last scheduled run was today with this version: the scheduler neither waits out a first
            // install nor starts a Core when the service starts.
            Scheduler.SaveLastRun(DateTime.Now);
            _xvfbRun = Run("xvfb-run", $"-a mono-service --no-daemon -l:{_lockFile} TouchpointAnalyticsClientService.exe");
            try
            {
                Assert.True(Wait(() => File.Exists(_lockFile) && int.TryParse(File.ReadAllText(_lockFile).Trim(), out _), 30), "mono-service did not start");
                Pid = int.Parse(File.ReadAllText(_lockFile).Trim());
                Assert.True(WaitForLog("The Current Time Zone Is", 60), "OnStart did not finish:\n" + Log);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>The service log written since this start.</summary>
        public string Log => ReadLog(_logStart);

        public bool Running => Directory.Exists("/proc/" + Pid);

        public bool WaitForLog(string text, int seconds) => Wait(() => Log.Contains(text), seconds);

        /// <summary>What the service manager sends at a stop; true when the process ended within the time.</summary>
        public bool Stop(int seconds)
        {
            Run("kill", "-TERM " + Pid).WaitForExit(5000);
            return Wait(() => !Running, seconds);
        }

        public void Dispose()
        {
            if (Running) Run("kill", "-KILL " + Pid).WaitForExit(5000);
            if (!_xvfbRun.WaitForExit(10000)) _xvfbRun.Kill();
            File.Delete(_lockFile);
        }

        /// <summary>A program started in the test bin folder with MONO_IOMAP=all, its output discarded.</summary>
        public static Process Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = BinFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(startInfo);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static bool Wait(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static long LogLength() => File.Exists(ServiceLogPath) ? new FileInfo(ServiceLogPath).Length : 0;

        public static string ReadLog(long from)
        {
            if (!File.Exists(ServiceLogPath)) return string.Empty;
            using (var stream = new FileStream(ServiceLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A rolled-over log starts again from its beginning.
                stream.Position = stream.Length >= from ? from : 0;
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    /// <summary>The service object in the test process, as the service manager holds it, with non-public members called by name.</summary>
    internal static class InProcess
    {
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static string OutputPath => Path.Combine(ServiceHost.DataFolder, "serviceoutput.txt");

        /// <summary>
        /// A service object past the OnStart steps the commands rest on: crypto, the local configuration (the
        /// bundled one, not one another test left) and the consent configuration from the cloud stand-in.
        /// </summary>
        public static TaService StartedService()
        {
            var service = new TaService();
            CryptoUtils.InitEnigmaAlgorithm();
            File.Delete(TaConfigDownloader.DownloadedFilePath);
            Call(service, "InitLocalConfig");
            Call(service, "InitCCConfig");
            return service;
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, Any).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static object Get(object target, string field) => target.GetType().GetField(field, Any).GetValue(target);

        /// <summary>The Core process that ClientManagement started last.</summary>
        public static Process LastCore => (Process)typeof(ClientManagement).GetField("_lastStarted", Any).GetValue(null);

        /// <summary>
        /// <paramref name="core"/> is a new run of the Core exe beside the service: it ran its Main, which stops
        /// a rebuilt Core at its DLL hash check (exit 99).
        /// </summary>
        public static void AssertCoreRan(Process core, Process before)
        {
            Assert.NotNull(core);
            Assert.NotSame(before, core);
            try
            {
                Assert.Contains(Path.Combine(ServiceHost.BinFolder, "TouchpointAnalyticsClient.exe"), core.StartInfo.Arguments);
                Assert.True(core.WaitForExit(60000), "the Core did not end");
                Assert.Equal(99, core.ExitCode);
            }
            finally
            {
                if (!core.HasExited) core.Kill();
            }
        }

        /// <summary>The last line the service wrote to serviceoutput.txt, written after <paramref name="since"/>.</summary>
        public static string LastOutputLine(DateTime since)
        {
            string line = File.ReadAllLines(OutputPath).Last();
            Assert.True(DateTime.Parse(line.Substring(0, 19)) >= since.AddSeconds(-1), line);
            return line.Substring(20);
        }
    }

    /// <summary>The service's ClientScheduler (internal) and the record it keeps in servicescheduler.dat.</summary>
    internal static class Scheduler
    {
        public static readonly Type Type = typeof(TaService).Assembly.GetType("IXVEVO.TouchpointAnalyticsClient.Service.ClientScheduler", true);

        public static string FilePath => Path.Combine(ServiceHost.DataFolder, "servicescheduler.dat");

        public static void SaveLastRun(DateTime? lastRun)
        {
            CryptoUtils.InitEnigmaAlgorithm();
            File.Delete(FilePath);
            var record = ForcefullyStartCore.DeserializeObject(FilePath);
            record.PreviousScheduleDatetime = lastRun;
            Assert.True(record.Save());
        }

        public static DateTime ScheduledFor(object scheduler, DateTime date) => (DateTime)InProcess.Call(scheduler, "FindScheduledTimeForDate", date);

        public static DateTime NextRunTime(object scheduler) => (DateTime)Type.GetProperty("NextRunTime").GetValue(scheduler);

        public static void SetNextRunTime(object scheduler, DateTime time) => Type.GetProperty("NextRunTime").SetValue(scheduler, time);

        /// <summary>The time the scheduler must give as its next run: today's if still ahead, else tomorrow's.</summary>
        public static DateTime NextComputed(object scheduler)
        {
            DateTime today = ScheduledFor(scheduler, DateTime.Now);
            return today > DateTime.Now ? today : ScheduledFor(scheduler, DateTime.Now.AddDays(1));
        }

        /// <summary>Stops the scheduler's 300-second timer so it does not fire later in the test process.</summary>
        public static void StopTimer(object scheduler) => ((IDisposable)InProcess.Get(scheduler, "_schedulingTimer")).Dispose();
    }
}
