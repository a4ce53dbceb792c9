/*
 * Tests a service process started under mono-service once for the whole class through the
 * RunningService fixture. They read the service log written since that start, or since a length
 * taken inside the test, and check that texts appear in order. Other tests start the service exe
 * again with an argument token signed either by the configured key or by a random one. They expect
 * the exe to end with code 5 while the running service logs what it did with the arguments. One
 * test runs a Core through CoreHarness against an edited downloaded configuration and restores
 * that configuration afterwards.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Service
{
    /// <summary>One service start shared by the tests of a running service; stopped at the end.</summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Created when xUnit builds the fixture, before the first test of ServiceRunTests, and
        /// shared by all of them.
        /// </summary>
        internal ServiceHost Host { get; } = new ServiceHost();

        public void Dispose()
        {
            // Stop sends SIGTERM and waits up to 30 seconds; Dispose then sends SIGKILL if the
            // process still runs and deletes the lock file.
            Host.Stop(30);
            Host.Dispose();
        }
    }

    public class ServiceRunTests : IClassFixture<RunningService>
    {
        private readonly ServiceHost _service;

        public ServiceRunTests(RunningService running)
        {
            _service = running.Host;
        }

        /// <summary>Each text is found in <paramref name="log"/> after the one before it.</summary>
        internal static void AssertInOrder(string log, params string[] texts)
        {
            // The search start moves past the end of each match. For example, with texts A then B
            // in the log "BA", A is found at 1, and B is then searched for from 2 and not found.
            int at = 0;
            foreach (string text in texts)
            {
                int found = log.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"'{text}' not logged after position {at}:\n{log}");
                at = found + text.Length;
            }
        }

        [Fact]
        public void OnStartRunsEachStepInOrder()
        {
            // Every one of the 22 steps ran (the unnamed ones are lambdas), and the scheduler set its first run.
            const string Step = @"\[onStartProfiling\] (?!<OnStop>)", Scheduled = @"ClientScheduler - Scheduling a client execution on \d{4}-\d\d-\d\d \d\d:\d\d:\d\d";
            // The negative lookahead keeps the OnStop profiling lines out of the count of 22. The
            // scheduler line is polled for together with the steps, up to 20 seconds, because the
            // host's start waits only for the time zone line.
            Assert.True(ServiceHost.Wait(() => Regex.Matches(_service.Log, Step).Count >= 22 && Regex.IsMatch(_service.Log, Scheduled), 20), _service.Log);
            // The log is read once, so every order check runs against the same snapshot.
            string log = _service.Log;

            // Lines that a step writes are expected before its own "took" line, and the list ends
            // with the line ServiceHost waits for at start.
            AssertInOrder(log,
                "Service Started",
                "[onStartProfiling] InitEnigmaAlgorithm took",
                "Starting HPTouchpointAnalyticsService",
                "[onStartProfiling] ApplyACL took",
                "[onStartProfiling] DetectAndHandleInfInstallation took",
                "[onStartProfiling] InitLocalConfig took",
                "HpTouchpointAnalyticsService installed as",
                "Configuration downloaded from",
                "[onStartProfiling] InitCloudConfig took",
                "[onStartProfiling] InitSmartSupportConfig took",
                "[onStartProfiling] InitCCConfig took",
                "Successfully attach ProviderConfigResolverPublisher",
                "ExternalApp :: listening",
                "[onStartProfiling] InitExternalAppCommunicationServer took",
                "ArgumentReceiver :: listening",
                "[onStartProfiling] InitExternalAppRpcReceiver took",
                "GraphicsProvider :: listening",
                "ThermalProvider :: listening",
                "[onStartProfiling] InitGPUAppCommunicationServer took",
                "[onStartProfiling] InitScheduler took",
                "[onStartProfiling] InitInternalAppCommunicationServerTest took",
                "[onStartProfiling] RegisterPowerOptimization took",
                "orchestrator task(s) completed; notifying",
                "The Current Time Zone Is");
        }

        /// <summary>A token for the service's argument receiver, made as the cloud configuration says.</summary>
        private static string Token(string signingKey = null)
        {
            // The enigma algorithm is initialised before DecryptString, which reads the
            // jwtArgParser section of the configuration the running service downloaded.
            CryptoUtils.InitEnigmaAlgorithm();
            var parser = JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(TaConfigDownloader.DownloadedFilePath))).SelectToken("service.jwtArgParser");
            // A key passed in replaces only the configured Base64 key, so issuer and audience stay
            // as configured and only the signature differs.
            var key = new SymmetricSecurityKey(Convert.FromBase64String(signingKey ?? (string)parser["signingKey"]));
            // The token is valid for five minutes from now and carries the single claim
            // args=--onEnrollment, which the service reports as one argument.
            var token = new JwtSecurityToken((string)parser["issuer"], (string)parser["audience"], new[] { new Claim("args", "--onEnrollment") },
                DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5), new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        private static void AssertExits5(string arguments)
        {
            // The exe is run with plain mono, not mono-service, so the token reaches it as a
            // command-line argument.
            using (Process exe = ServiceHost.Run("mono", "TouchpointAnalyticsClientService.exe " + arguments))
            {
                try
                {
                    Assert.True(exe.WaitForExit(60000), "the service exe did not end");
                    // Exit code 5 is expected whether the token is accepted or rejected; only the
                    // service log shows which happened.
                    Assert.Equal(5, exe.ExitCode);
                }
                finally
                {
                    if (!exe.HasExited) exe.Kill();
                }
            }
        }

        [Fact]
        public void ServiceExeStartedWithArgumentsHandsThemToTheServiceAndExits5()
        {
            // The log length is taken before the exe starts, so only lines written after that
            // point are read.
            long from = ServiceHost.LogLength();

            AssertExits5(Token());

            // The result is polled for because the running service may log the Core command line
            // after the exe has already ended.
            Assert.True(ServiceHost.Wait(() => ServiceHost.ReadLog(from).Contains("TouchpointAnalyticsClient.exe --onEnrollment"), 20), ServiceHost.ReadLog(from));
            AssertInOrder(ServiceHost.ReadLog(from), "Running the client with the 1 argument(s) received", "Client started (process ");
        }

        [Fact]
        public void ServiceExeWithAnUntrustedTokenExits5AndTheServiceRunsNothing()
        {
            long from = ServiceHost.LogLength();

            // Two GUIDs give a random 32-byte signing key that the service does not hold.
            AssertExits5(Token(Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray())));

            Assert.True(ServiceHost.Wait(() => ServiceHost.ReadLog(from).Contains("Argument token rejected"), 20), ServiceHost.ReadLog(from));
            // This is checked once the rejection line is present, so no Core start was logged in
            // that window.
            Assert.DoesNotContain("Client started", ServiceHost.ReadLog(from));
        }

        [Fact]
        public void CoreRunWithIsShuttingDownConnectsToTheGraphicsProviderPipe()
        {
            string path = TaConfigDownloader.DownloadedFilePath;
            // The original encrypted text is kept so finally can write it back, because this file
            // is shared with the running service and the other tests.
            string downloaded = File.ReadAllText(path);
            JObject configuration = JObject.Parse(CryptoUtils.DecryptString(downloaded));
            configuration["general"]["isShuttingDown"] = true;
            // No configuration address: the Core keeps this configuration.
            configuration["cloud"]["configurationUrl"] = "";
            // The file is encrypted again so the Core reads the edited configuration the same way
            // as a downloaded one.
            File.WriteAllText(path, CryptoUtils.EncryptString(configuration.ToString()));
            long from = ServiceHost.LogLength();
            Process core = ServiceHost.Run("mono", "CoreHarness.exe");
            try
            {
                // The wait is up to 120 seconds, and the line is written by the running service's
                // GraphicsProvider listener.
                Assert.True(ServiceHost.Wait(() => ServiceHost.ReadLog(from).Contains("-GraphicsProvider :: the Core connected"), 120),
                    "the Core did not connect:\n" + ServiceHost.ReadLog(from));
            }
            finally
            {
                // The Core is killed if it is still running, and the configuration is restored
                // even when the wait failed.
                if (!core.HasExited) core.Kill();
                File.WriteAllText(path, downloaded);
            }
        }
    }
}
