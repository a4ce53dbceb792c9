/*
 * Starts its own service under mono-service, apart from the RunningService fixture, and sends
 * SIGTERM as a service stop. The log must show OnStop stopping each listener in order, running its
 * profiled steps and orchestrator stops, and returning within 25 seconds.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Service
{
    public class ServiceStopTests
    {
        [Fact]
        public void SigtermRunsOnStopWhichStopsEachPartAndReportsWithin25Seconds()
        {
            using (var service = new ServiceHost())
            {
                long from = ServiceHost.LogLength();
                var watch = Stopwatch.StartNew();

                Assert.True(service.Stop(30), "the service did not end");

                // The time runs from before the signal until the process is seen gone, so the 200
                // ms polling adds to it.
                Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(25));
                string log = ServiceHost.ReadLog(from);
                ServiceRunTests.AssertInOrder(log,
                    "ExternalApp :: stopped",
                    "ArgumentReceiver :: stopped",
                    "GraphicsProvider :: stopped",
                    "ThermalProvider :: stopped",
                    "UnRegisterEvents status",
                    "All threads stop within 25 seconds. Returning to SCM");
                Assert.True(Regex.Matches(log, @"\[onStartProfiling\] <OnStop>").Count >= 9, "not every stop step ran");
                Assert.True(Regex.Matches(log, "Orchestrator :: stop status").Count >= 7, "not every orchestrator stopped");
            }
        }
    }
}
