/*
 * Runs the data-collection client once a day, at a time chosen per machine and per date inside a
 * configured hour window. Start runs once on a pool thread. After a client upgrade, or when
 * today's time has already passed, it runs the client at once; otherwise it sets NextRunTime. A
 * five-minute System.Timers timer then compares the clock with NextRunTime, and checks consent, on
 * every tick. RunClient applies throttling, consent and a once-per-day check. It then either
 * invokes collection directly or waits for the running-instance publisher to call Notified, and
 * schedules the next day. The last run time is kept in ForcefullyStartCore, so a restart does not
 * repeat the day's run.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Timers;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Timer = System.Timers.Timer;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    class ClientScheduler: ISubscriber<TaiRunningInstancePublisher>, IProcessCloudConfigInvoker, IAnalyticsConsentHelper
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ClientScheduler));

        /// <summary>
        /// Used only to parse the first line of the scheduler file in FindLastExecutionTime.
        /// </summary>
        private const string DATE_FORMAT = "yyyyMMdd HHmmss";


        /// <summary>
        /// Referring to the const declared below is fine because consts are compile-time values.
        /// The same file is deserialized into _clientExecutionHelper in the constructor.
        /// </summary>
        private static string SCHEDULER_FILE_PATH = Path.Combine(Commons.Properties.TouchpointAnalyticsClientConstants.CommonDataFolderPath, SERVICE_SCHEDULER_FILE_NAME);
        private const string SERVICE_SCHEDULER_FILE_NAME = "servicescheduler.dat";

        private readonly ThrottleServiceHandler _throttleDataHelper;

        private readonly Timer _schedulingTimer;

        private readonly ForcefullyStartCore _clientExecutionHelper;


        private MiniDumpWatcher _dmpWatcher = null;

        public DateTime NextRunTime { get; private set; }

        public string Name => $"{nameof(ClientScheduler)}Subscriber";

        /// <summary>
        /// Health Server perform Compliance checks every 15 min 
        /// We don't want to perform collection during COMPLIANCE checks
        /// Hence 10AM->4PM is a compromise for system to run well and OS/APP telemetry and  TA updates etc) to work well.
        /// </summary>
        private const int DEFAULT_INITIAL_HOUR_OF_DAY = 10;
        /// <summary>
        /// Besides the default window end, this is passed to the throttle handler as its end-of-day
        /// hour, whatever toHour is configured.
        /// </summary>
        private const int DEFAULT_FINAL_HOUR_OF_DAY = 16;
        /// <summary>
        /// Timer period. TimerTrigger treats 4 periods (1200 s) past NextRunTime as missed cycles
        /// and then pushes the run out by 2 periods (600 s).
        /// </summary>
        private const int DEFAULT_CYCLE_TIME_IN_SECONDS = 300;

        /// <summary>
        /// This function always return same random time for the day.
        /// This will re-calculated every day.
        /// If TA-Client is upgraded, process will save previous 
        /// collection date, helping to decide whether client should 
        /// be triggered or not.
        /// </summary>
        private int FindRandomDelayForDate(DateTime date)
        {
            // A missing setting falls back to the defaults, giving a window of 10:00 to 16:00.
            int fromHour = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.fromHour") ?? DEFAULT_INITIAL_HOUR_OF_DAY;
            int toHour = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.toHour") ?? DEFAULT_FINAL_HOUR_OF_DAY;

            // Equal hours pass this check; Random.Next then returns that single value, the start
            // of the hour.
            if (toHour < fromHour)
            {
                LOG.Warn("Configured frequency is invalid (end time is before start time), using defaults");
                fromHour = DEFAULT_INITIAL_HOUR_OF_DAY;
                toHour = DEFAULT_FINAL_HOUR_OF_DAY;
            }

            // The seed combines the whole number of days since DateTime.MinValue with the machine
            // ID. The time of day in date does not matter, so each machine gets one fixed delay
            // per date, and different machines spread out over the window.
            int randomSeed = StringUtils.IntFromSHAHash(Convert.ToString((int)Math.Floor((date - DateTime.MinValue).TotalDays)) + MachineIdentifier);

            // Returns seconds after midnight, with the upper bound exclusive. For hours 10 to 16
            // the result lies in 36000..57599.
            return new Random(randomSeed).Next((int)TimeSpan.FromHours(fromHour).TotalSeconds, (int)TimeSpan.FromHours(toHour).TotalSeconds);
        }

        /// <summary>
        /// Part of the random seed. Changing it through the internal setter changes every scheduled
        /// time from then on.
        /// </summary>
        public string MachineIdentifier
        {
            get
            {
                return _machineIdentifider;
            }
            internal set
            {
                _machineIdentifider = value;
            }
        }
        private string _machineIdentifider;
        private readonly TaiRunningInstancePublisher _taiRunningProcessPublisher;

        public ILog Log => LOG;

        /// <summary>
        /// The timer is created disabled and only Start or a later scheduling step enables it. The
        /// stored last-run state is loaded here, so ShouldRunOnThisTime sees runs from before a
        /// restart.
        /// </summary>
        public ClientScheduler()
        {
            FileVersioning.Instance.BeginTransaction();
            _machineIdentifider = Unit.CreateDefault().TouchpointAnalyticsClientID;
            FileVersioning.Instance.Commit();

            //
            // Adjusting period to cycle time
            //
            _schedulingTimer = new Timer();
            // Elapsed is raised on a thread-pool thread, so TimerTrigger runs alongside the Start
            // task.
            _schedulingTimer.Elapsed += new ElapsedEventHandler(TimerTrigger);
            _schedulingTimer.Enabled = false;
            _schedulingTimer.Interval = TimeSpan.FromSeconds(DEFAULT_CYCLE_TIME_IN_SECONDS).TotalMilliseconds;

            _throttleDataHelper = new ThrottleServiceHandler();
            _dmpWatcher = new MiniDumpWatcher();

            _clientExecutionHelper = ForcefullyStartCore.DeserializeObject(SCHEDULER_FILE_PATH);
            _taiRunningProcessPublisher = TaiRunningInstancePublisher.Instance;
        }

        /// <summary>
        /// This will return exact scheduled time after computing using randomization logic, 
        /// delayed by a number of seconds derived for the date
        /// </summary>
        internal DateTime FindScheduledTimeForDate(DateTime date)
        {
            // Midnight of the date plus the day's random delay. For example, a delay of 45,000 s
            // gives 12:30:00 on that date.
            return new DateTime(date.Year, date.Month, date.Day) +
                   TimeSpan.FromSeconds(FindRandomDelayForDate(date));
        }

        /// <summary>
        /// Schedule should be called only once at launch time of the service. 
        /// </summary>
        internal void Start()
        {
            // Start returns at once. The finally block turns the timer on even when the body
            // throws or returns early.
            Task.Run(async () =>
            {
                try
                {
                    // Start Watching for Crash DMP files
                    _dmpWatcher.Start();

                    var clientExecutionForToday = FindScheduledTimeForDate(DateTime.Now);
                    // After an upgrade the client runs straight away, whatever today's scheduled
                    // time is. Only the once-per-day check in RunClient can still stop it.
                    if (_clientExecutionHelper.ClientUpgraded)
                    {
                        LOG.Info($"TA-Client is upgraded from '{_clientExecutionHelper.PreviousInstalledVersion}' " +
                                 $"to '{_clientExecutionHelper.InstalledVersion}', Invoke client for datacollection");
                        // When the previous version equals an empty Version (0.0), the run is held
                        // back five minutes first.
                        if (_clientExecutionHelper.PreviousInstalledVersion.ToString() == new Version().ToString())
                        {
                            try
                            {
                                var delayTime = TimeSpan.FromMinutes(5);
                                LOG.Info($"Delay data collection by :: {delayTime}");
                                await Task.Delay(delayTime);
                            }
                            catch (Exception ex)
                            {
                                LOG.Debug($"{ex.Message ?? ""}");
                            }
                        }
                        // The start path waits for the running-instance publisher and skips the
                        // throttle delay.
                        RunClientOnStart(clientExecutionForToday);
                        return;
                    }

                    // Today's slot has already passed, so the client runs now instead of waiting
                    // until tomorrow.
                    if (clientExecutionForToday <= DateTime.Now)
                    {
                        LOG.Info(
                            string.Format(
                                "Time scheduled for today is on the past ({0:yyyy-MM-dd HH:mm:ss} < {1:yyyy-MM-dd HH:mm:ss}). Running now",
                                clientExecutionForToday, DateTime.Now));

                        RunClientOnStart(clientExecutionForToday);
                    }
                    else
                    {
                        LOG.Info("ClientScheduler - got into ELSE statement - schedule for later");
                        // Only sets NextRunTime; TimerTrigger performs the run when the slot
                        // arrives.
                        ScheduleFor(clientExecutionForToday);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, including ScheduleFor's ArgumentException, are logged at Info
                    // level and not rethrown.
                    LOG.Info($"{ex.Message ?? ""}");
                }
                finally
                {
                    if (_schedulingTimer != null)
                    {
                        if (_schedulingTimer.Enabled == false)
                        {
                            LOG.Info("ClientScheduler - setting SchedulingTimer enabled");
                            _schedulingTimer.Enabled = true;
                        }
                    }
                }
            });
        }

        private void ScheduleFor(DateTime scheduleDate)
        {
            // A time in the past is rejected. Callers inside Start have it caught by Start's
            // handler.
            if (scheduleDate < DateTime.Now)
            {
                throw new ArgumentException("Can't schedule for the past!");
            }
            UpdateNextRunTime(scheduleDate);
        }

        /// <summary>
        /// Reads a two-line file holding a date and its salted hash. It returns the parsed date
        /// only when the hash matches, and returns null for a missing file, any other line count, a
        /// mismatch or a parse failure.
        /// </summary>
        protected virtual DateTime? FindLastExecutionTime()
        {
            try
            {
                if (File.Exists(SCHEDULER_FILE_PATH))
                {
                    var schedulerContents = File.ReadAllLines(SCHEDULER_FILE_PATH);

                    if (schedulerContents != null && schedulerContents.Length == 2)
                    {
                        var dateString = schedulerContents[0];
                        var hashString = schedulerContents[1];

                        // The salt is the class's full name, so renaming or moving the class makes
                        // files written earlier fail the check.
                        var computedHash = CryptoUtils.HashWithSha512AndSalt(Encoding.UTF8.GetBytes(dateString),
                            Encoding.UTF8.GetBytes(typeof(ClientScheduler).FullName));
                        if (hashString == computedHash)
                        {
                            return DateTime.ParseExact(dateString, DATE_FORMAT,
                                CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            LOG.Warn("Hashes don't match for last scheduled time");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to determine if the scheduler already triggered today", e);
            }
            return null;
        }

        /// <summary>
        /// Compares whole day numbers. For example, a last run at 23:50 on day N and now at 00:10
        /// on day N+1 differ by 1, so the client runs. Two times on the same calendar day return
        /// false.
        /// </summary>
        internal bool ShouldRunOnThisTime(DateTime dateAndTime)
        {
            var _lastExecution = _clientExecutionHelper.PreviousScheduleDatetime;
            if (_lastExecution.HasValue && _lastExecution.HasValue)
            {
                if (Math.Floor(TimeSpan.FromTicks(dateAndTime.Ticks).TotalDays) -
                    Math.Floor(TimeSpan.FromTicks(_lastExecution.Value.Ticks).TotalDays) < 1)
                {
                    LOG.Info("Already scheduled and executed today");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reached only after RunClient attached this scheduler with waitUntilTaiFinished.
        /// Detaching afterwards keeps later notifications from starting a second collection.
        /// </summary>
        public void Notified(IPublisher<TaiRunningInstancePublisher> publisher)
        {
            try
            {
                if (publisher is TaiRunningInstancePublisher taiRunningPublisher)
                {
                    taiRunningPublisher.OnCompleted(this);
                    LOG.Info("Invoke ta-core for datacollection.");
                    InvokeClientForDataCollection();
                    publisher.Detach(this);
                }
                else
                {
                    LOG.Warn($"'{publisher?.Name}' not supported");
                }
            }
            catch (Exception exception)
            {
                // Failures are logged at Debug level only, and the scheduler stays attached when
                // the exception happens before Detach.
                LOG.Debug($"Exception in UpdateSubscriber for '{publisher?.Name}'." +
                         $"Error :: {exception} ");
            }
        }

        private void TimerTrigger(object ignored, ElapsedEventArgs ignoredAsWell)
        {
            try
            {
                LOG.Info($"Timer triggered. Now: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Scheduled: {NextRunTime:yyyy-MM-dd HH:mm:ss}");

                var now = DateTime.Now;
                // For example, with NextRunTime at 10:00 and now at 10:25, 1500 s ≥ 1200, so
                // NextRunTime becomes 10:35 and the tick ends without checking consent.
                if ((now - NextRunTime).TotalSeconds >= DEFAULT_CYCLE_TIME_IN_SECONDS * 4) // assume 4 cycles were missed
                {
                    NextRunTime = now.AddSeconds(DEFAULT_CYCLE_TIME_IN_SECONDS * 2); // delay by two cycles
                    LOG.Debug("4 Cycles missed. The machine just woke up. Delaying by 2 cycles");
                    return;
                }

                // Consent is checked on every tick, so a run can happen only once consent is
                // present.
                var shouldCollect = AnalyticsShouldHelper.ShouldCollect(this, Log);
                LOG.Info("ClientScheduler - Should we collect data?: " + shouldCollect);

                var realNow = DateTime.Now;
                if (realNow >= NextRunTime && shouldCollect)
                {
                    LOG.Info("ClientScheduler - Running TA client - we have consent + its time to run");
                    // let's stop our cycles and trigger the client
                    _schedulingTimer.Enabled = false;

                    // The timer path applies the throttle delay and invokes collection directly,
                    // without waiting for the publisher.
                    RunClientOnTimer(realNow);

                    //restart Mini dump Watcher
                    _dmpWatcher.Start();
                }
                else
                {
                    LOG.Info("ClientScheduler - Not running TA client. Its not time to run yet or we dont have consent.");
                }
            }
            finally
            {
                // Re-enables the timer after every tick, including the early return and the branch
                // that disabled it, so the five-minute checks continue.
                _schedulingTimer.Enabled = true;
            }
        }


        /// <summary>
        /// Start path: no throttle delay, and collection waits for the running-instance publisher.
        /// </summary>
        private void RunClientOnStart(DateTime scheduleDateTime)
        {
            RunClient(scheduleDateTime, includeThrottleDelay: false, waitUntilTaiFinished: true);
        }

        /// <summary>
        /// Timer path: the throttle delay is included, and collection is invoked directly.
        /// </summary>
        private void RunClientOnTimer(DateTime scheduleDateTime)
        {
            RunClient(scheduleDateTime, includeThrottleDelay: true, waitUntilTaiFinished: false);
        }

        private void RunClient(DateTime scheduleDateTime, bool includeThrottleDelay, bool waitUntilTaiFinished)
        {
            // The throttle handler can move scheduleDateTime through ref. When it asks for a
            // reschedule, NextRunTime becomes that time and nothing is collected or scheduled for
            // tomorrow on this call.
            if ((_throttleDataHelper.Enable) && _throttleDataHelper.ScheduleNextTimeRequired(ref scheduleDateTime, DEFAULT_FINAL_HOUR_OF_DAY, includeThrottleDelay))
            {
                _schedulingTimer.Enabled = false;
                UpdateNextRunTime(scheduleDateTime);

                return;
            }

            var shouldCollect = AnalyticsShouldHelper.ShouldCollect(this, Log);
            LOG.Info("ClientScheduler - RunClient - Should we collect data?: " + shouldCollect);
            // Without consent the method returns before scheduling tomorrow, so NextRunTime is
            // left unchanged and later timer ticks decide again.
            if (!shouldCollect)
            {
                string msg = $"ClientScheduler - RunClient - Aborting TA run due to lack of consent.";
                LOG.Error(msg);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, Commons.Objects.WindowsEventCodes.ClientDataCollectorOperationHasBeenAborted);
                return;
            }
            else
            {
                LOG.Info("Running client");
                // When the client already ran today, collection is skipped, but tomorrow is still
                // scheduled below.
                if (ShouldRunOnThisTime(DateTime.Now))
                {
                    try
                    {
                        if (!waitUntilTaiFinished)
                        {
                            LOG.Info("Invoke ta-core for datacollection.");
                            InvokeClientForDataCollection();
                        }
                        else
                        {
                            // Attached before the check, so this scheduler is already registered
                            // when the check runs and can be notified.
                            _taiRunningProcessPublisher.Attach(this);
                            _taiRunningProcessPublisher.CheckRunningInstances();
                            LOG.Info($"Wait for '{_taiRunningProcessPublisher.Name}' to notify ta-core for datacollection.");
                        }

                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Unable to run client on demand", ex);
                    }
                }
                LOG.Info($"{nameof(ClientScheduler)} - RunClient - Schedule for Tomorrow");
                // Tomorrow midnight plus tomorrow's delay. When collection is waiting on the
                // publisher, this is set before that collection has happened.
                ScheduleFor(FindScheduledTimeForDate(DateTime.Now + TimeSpan.FromDays(1)));
            }
        }

        /// <summary>
        /// Besides setting NextRunTime, this enables the timer, so the throttle branch in RunClient
        /// resumes the tick checks.
        /// </summary>
        private void UpdateNextRunTime(DateTime scheduleDate)
        {
            NextRunTime = scheduleDate;
            LOG.InfoFormat("Scheduling a client execution on {0:yyyy-MM-dd HH:mm:ss}", scheduleDate);
            _schedulingTimer.Enabled = true;
        }

        private void InvokeClientForDataCollection()
        {
            // The run time is recorded and saved only after RunNow returns. If RunNow throws, no
            // run is recorded for today.
            ClientManagement.RunNow();

            _clientExecutionHelper.PreviousScheduleDatetime = DateTime.Now;
            _clientExecutionHelper.Save();
        }
    }
}
