using System;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Service
{
    /// <summary>
    /// The service's scheduler: one Core run a day at a time it computes from the date and the machine, checked
    /// by its 300-second timer. The timer's tick is called here once the computed time is reached (set as the
    /// next run time) instead of waiting for it.
    /// </summary>
    public class ClientSchedulerTests : IDisposable
    {
        private readonly object _scheduler;

        public ClientSchedulerTests()
        {
            InProcess.StartedService();
            Scheduler.SaveLastRun(DateTime.Now.AddDays(-1));
            _scheduler = Activator.CreateInstance(Scheduler.Type);
        }

        public void Dispose() => Scheduler.StopTimer(_scheduler);

        private void Tick() => InProcess.Call(_scheduler, "TimerTrigger", null, null);

        [Fact]
        public void RunTimeIsOneFixedTimeADayWithinTheConfiguredHours()
        {
            int from = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.fromHour").Value;
            int to = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.toHour").Value;
            var days = Enumerable.Range(0, 10).Select(i => DateTime.Today.AddDays(i)).ToList();

            var times = days.Select(day => Scheduler.ScheduledFor(_scheduler, day.AddHours(20))).ToList();

            Assert.All(days.Zip(times, (day, time) => (day, time)), d =>
            {
                Assert.Equal(d.day, d.time.Date);
                Assert.InRange(d.time.TimeOfDay, TimeSpan.FromHours(from), TimeSpan.FromHours(to) - TimeSpan.FromSeconds(1));
                Assert.Equal(d.time, Scheduler.ScheduledFor(_scheduler, d.day));
            });
            Assert.True(times.Select(t => t.TimeOfDay).Distinct().Count() > 1, "every day has the same time");
        }

        [Fact]
        public void TimerStartsTheCoreAtTheRunTimeOnceADayAndSchedulesTomorrow()
        {
            var before = InProcess.LastCore;
            Scheduler.SetNextRunTime(_scheduler, DateTime.Now.AddMinutes(-1));

            Tick();

            var core = InProcess.LastCore;
            InProcess.AssertCoreRan(core, before);
            Assert.Equal(Scheduler.ScheduledFor(_scheduler, DateTime.Now.AddDays(1)), Scheduler.NextRunTime(_scheduler));
            Assert.Equal(DateTime.Today, ForcefullyStartCore.DeserializeObject(Scheduler.FilePath).PreviousScheduleDatetime?.Date);

            // The same day the run time comes again: no second run.
            Scheduler.SetNextRunTime(_scheduler, DateTime.Now.AddMinutes(-1));
            Tick();
            Assert.Same(core, InProcess.LastCore);
        }

        [Fact]
        public void TimerAfterTheMachineSleptPastTheRunTimeDelaysItByTwoCycles()
        {
            var before = InProcess.LastCore;
            DateTime now = DateTime.Now;
            Scheduler.SetNextRunTime(_scheduler, now.AddMinutes(-30));

            Tick();

            Assert.Same(before, InProcess.LastCore);
            Assert.InRange(Scheduler.NextRunTime(_scheduler), now.AddSeconds(600), DateTime.Now.AddSeconds(600));
        }
    }
}
