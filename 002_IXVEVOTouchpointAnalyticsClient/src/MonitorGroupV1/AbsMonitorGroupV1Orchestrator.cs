/*
 * Works out how long to wait until a monitor's first aggregation lines up with a clock boundary,
 * then blocks the calling thread for that long through SystemManager.SleepIfNotRunning.
 * AddDelayForAlignedAggregationType picks the boundary from the aggregation type, and
 * AddDelayInMillisec turns it into milliseconds. Subclasses supply the logger that both use.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.Monitor;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.MonitorGroupV1
{
    public abstract class AbsMonitorGroupV1Orchestrator
    {
        protected abstract ILog LOG { get; }

        /// <summary>
        /// isNotAligned is true only for NotAligned. Aggregation types other than the three handled
        /// below keep a delay of 0, so the sleep call gets 0.
        /// </summary>
        protected void AddDelayForAlignedAggregationType(AggregationType aggregationType, out bool isNotAligned)
        {
            isNotAligned = aggregationType == AggregationType.NotAligned;

            // delay is added to start aggregation at exactly sample time boundary
            int delayInMillisec = 0;
            switch (aggregationType)
            {
                case AggregationType.NotAligned:
                    {
                        // NotAligned waits until about the start of the next minute rather than a
                        // multiple of an hour.
                        delayInMillisec = AddDelayInMillisec(1, true);
                    }
                    break;
                case AggregationType.Hour:
                    {
                        delayInMillisec = AddDelayInMillisec(60);
                    }
                    break;
                case AggregationType.HalfHour:
                    {
                        delayInMillisec = AddDelayInMillisec(30);
                    }
                    break;
            }

            SystemManager.Instance.SleepIfNotRunning(delayInMillisec);
        }

        protected int AddDelayInMillisec(int timeInMinutes, bool isNotAligned = false)
        {
            int delayInMillisec = 0;

            try
            {
                DateTime next = default;

                DateTime now = DateTime.Now;
                TimeSpan alignTo = TimeSpan.FromMinutes(timeInMinutes);

                if (isNotAligned == false)
                {
                    // Rounds now up to the next multiple of alignTo by ceiling division on ticks.
                    // For example, 10:17:30 with 60 minutes gives 11:00:00, a delay of 2,550,000
                    // ms. A time exactly on a boundary gives a delay of 0.
                    next = new DateTime((now.Ticks + alignTo.Ticks - 1) / alignTo.Ticks * alignTo.Ticks);
                }
                else
                {
                    // Adds the minutes and then strips the seconds and milliseconds. For example,
                    // 10:17:30.250 with 1 minute gives about 10:18:00.
                    DateTime non_aligned = now.AddMinutes(timeInMinutes);
                    non_aligned = non_aligned.AddSeconds(-now.Second);
                    non_aligned = non_aligned.AddMilliseconds(-now.Millisecond);

                    next = new DateTime(non_aligned.Ticks);
                }

                LOG.Info("Task will be delayed in [" + alignTo.ToString() + "] minutes. It will start around [" + next.ToString()
                         + "]");

                // The cast to int holds here, because the largest boundary wait used above is one
                // hour.
                delayInMillisec = (int)(next - now).TotalMilliseconds;
            }
            catch (Exception exception)
            {
                // On any exception the method returns 0, so the caller does not wait at all.
                LOG.Warn("Not able to Add Delay : Reason : " + exception);
            }

            return delayInMillisec;
        }
    }
}
