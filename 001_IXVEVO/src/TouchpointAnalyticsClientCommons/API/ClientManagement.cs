using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// Starts the data collector, the Core program TouchpointAnalyticsClient.exe that lies beside the
    /// service. It is started without waiting for it; under Mono it is started through "mono".
    /// </summary>
    public static class ClientManagement
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ClientManagement));
        private static readonly object _lock = new object();
        private static Process _lastStarted;

        public static string ClientExePath => Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, TouchpointAnalyticsClientConstants.ExeName + ".exe");

        /// <summary>
        /// Whether the Core run started last is still running.
        /// </summary>
        public static bool IsClientRunning
        {
            get
            {
                lock (_lock)
                {
                    try
                    {
                        return _lastStarted != null && !_lastStarted.HasExited;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the Core; with <paramref name="passArguments"/> it gets <paramref name="args"/> on its command
        /// line, otherwise none (a plain collection run).
        /// </summary>
        public static void RunNow(string[] args = null, bool passArguments = false)
        {
            string arguments = passArguments && args != null ? string.Join(" ", args.Select(Quote)) : string.Empty;
            bool onMono = Type.GetType("Mono.Runtime") != null;
            var startInfo = new ProcessStartInfo
            {
                FileName = onMono ? "mono" : ClientExePath,
                Arguments = onMono ? (Quote(ClientExePath) + " " + arguments).Trim() : arguments,
                WorkingDirectory = TouchpointAnalyticsClientConstants.ProgramFilesFolder,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            lock (_lock)
            {
                _lastStarted = Process.Start(startInfo);
                LOG.Info($"Client started (process {_lastStarted?.Id}) :: {startInfo.FileName} {startInfo.Arguments}");
            }
        }

        /// <summary>
        /// Deletes the record of the providers' last executions, so every provider is due, then starts the Core.
        /// </summary>
        public static void CleanAndRunNow(string[] args = null, bool passArguments = false)
        {
            FileSystemUtils.DeleteFile(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath);
            RunNow(args, passArguments);
        }

        private static string Quote(string argument)
        {
            return argument.Contains(" ") ? "\"" + argument + "\"" : argument;
        }
    }
}
