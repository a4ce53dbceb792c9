/*
 * Runs the service providers orchestrator over the test service provider, configured with a sample
 * frequency of 1. It follows the module's static setup, run and close counters through start, a
 * disabling notification and a service stop. The constructor zeroes those counters, and Dispose
 * returns to the bundled configuration.
 */
using System;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Resolver;
using TestPlugins;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Monitors
{
    public class ServiceProvidersTests : IDisposable
    {
        private const string Orchestrator = "IXVEVO.TouchpointAnalyticsClient.Service.Providers.ServiceProvidersOrchestrator";
        /// <summary>
        /// The module comes from a static property, so its counters carry over between tests until
        /// the constructor zeroes them.
        /// </summary>
        private readonly TestServiceModule _module = TestServiceProvider.Module;

        public ServiceProvidersTests()
        {
            ServiceSetup.InstallPlugins();
            ServiceSetup.Consent(true);
            Configure(true);
            _module.SetupCalls = _module.RunCalls = _module.CloseCalls = 0;
        }

        public void Dispose() => ServiceSetup.Restore();

        private static void Configure(bool available) =>
            ServiceSetup.Configure("{ service: { providers: { TestServiceProvider: { available: " + available.ToString().ToLower() + ", sampleFrequency: 1 } } } }");

        [Fact]
        public void EnabledProviderIsSetUpRunEverySampleFrequencyAndClosedWhenTheServiceStops()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                // At least three runs within 20 seconds, yet one setup: setup is not repeated for
                // each run.
                Assert.True(ServiceSetup.WaitFor(() => _module.RunCalls >= 3, 20));
                Assert.Equal(1, _module.SetupCalls);
                // SetUpFor holds the provider that set the module up.
                Assert.IsType<TestServiceProvider>(_module.SetUpFor);
            }
            finally
            {
                host.StopOrchestrator();
            }
            Assert.Equal(1, _module.CloseCalls);
            int runs = _module.RunCalls;
            Thread.Sleep(2500);
            // After the stop, at most one run that was already under way may still be counted in
            // 2.5 seconds.
            Assert.InRange(_module.RunCalls, runs, runs + 1);
        }

        [Fact]
        public void DisablingClosesTheProviderOnTheNextNotificationAndItRunsNoMore()
        {
            var host = ServiceSetup.Start(ServiceSetup.Orchestrator(Orchestrator));
            try
            {
                Assert.True(ServiceSetup.WaitFor(() => _module.RunCalls >= 1, 20));

                Configure(false);
                ProviderConfigResolverPublisher.Instance.Notify();
                // Disabling closes the module exactly once on this notification.
                Assert.True(ServiceSetup.WaitFor(() => _module.CloseCalls == 1, 20));
                int runs = _module.RunCalls;
                Thread.Sleep(2500);
                Assert.InRange(_module.RunCalls, runs, runs + 1);
            }
            finally
            {
                host.StopOrchestrator();
            }
        }
    }
}
