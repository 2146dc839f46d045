using NationalInstruments.SystemLink.Logging;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace NationalInstruments.LicenseService.WebApi.Services
{
    /// <summary>
    /// Runs a job once after a fixed start delay, then again on a recurring timer whose interval
    /// can grow by the job's backoff multiplier.
    /// </summary>
    public class JobScheduler
    {
        private readonly double _jobIntervalMs;
        private readonly ILogger _logger;
        /// <summary>
        /// 90 seconds, which is 90000 ms.
        /// </summary>
        private readonly int _initialJobDelayMs = (int)TimeSpan.FromSeconds(90).TotalMilliseconds;

        public JobScheduler(double jobIntervalMs, ILogger logger)
        {
            ValidateTimerInterval(jobIntervalMs);
            _jobIntervalMs = jobIntervalMs;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start(IJob job)
        {
            ScheduleInitialJob(job);
            // Both timers start at once, so the first recurring run comes after one full interval,
            // independent of the initial run.
            ScheduleRecurringJob(job);
        }

        private void ScheduleInitialJob(IJob job)
        {
            _logger.LogInfo($"Scheduling first job to run in {_initialJobDelayMs} ms");
            var initialTimer = GetInitialTimer();

            // The timer is only held by this handler; AutoReset is false so it fires a single
            // time.
            initialTimer.Elapsed += (sender, e) => RunJob(job);  // This is fire and forget
        }

        private void ScheduleRecurringJob(IJob job)
        {
            _logger.LogInfo($"Scheduling recurring jobs to run every {_jobIntervalMs} ms");
            var timer = GetRecurringTimer();

            timer.Elapsed += (sender, e) => RunJob(job, timer);  // This is fire and forget
        }

        /// <summary>
        /// async void so the timer callback can start it; every exception must be caught here,
        /// since one escaping an async void method is not observed by any caller.
        /// </summary>
        private async void RunJob(IJob job, Timer timer = null)
        {
            try
            {
                await job.RunAsync().ConfigureAwait(false);

                // Only the recurring timer gets a backoff; the one-shot initial run passes no
                // timer.
                if (timer != null)
                {
                    SetRecurringTimerInterval(timer, job.BackoffMultiplier);
                }
            }
            catch  // Ensure we aren't leaking unhandled exceptions outside of this class
            {
                // It's ok to have this one generic exception thrown by RunAsync because we can't log
                // the context here, which is one of the main reason for a strongly typed exception
                _logger.LogError($"An error has occured while running a job");
            }
        }

        private void SetRecurringTimerInterval(Timer timer, int backoffMultiplier = 1)
        {
            // The multiplier applies to the base interval: with a 60000 ms interval and multiplier 2
            // it goes to 120000 ms, and back to 60000 ms when the multiplier falls back to 1.
            var newTimerIntervalMs = _jobIntervalMs * backoffMultiplier;

            if (timer.Interval != newTimerIntervalMs)  // Don't do anything if the interval is unchanged
            {
                // A zero or negative multiplier would give a zero or negative interval; this
                // throws, and RunJob's catch logs it.
                ValidateTimerInterval(newTimerIntervalMs);
                timer.Interval = newTimerIntervalMs;
                _logger.LogInfo($"Updating recurring jobs to run every {newTimerIntervalMs} ms (backoff multiplier: {backoffMultiplier})");
            }
        }

        private Timer GetRecurringTimer()
        {
            return new Timer
            {
                AutoReset = true,
                Enabled = true,
                Interval = _jobIntervalMs,
            };
        }

        private Timer GetInitialTimer()
        {
            return new Timer
            {
                AutoReset = false,
                Enabled = true,
                Interval = _initialJobDelayMs,
            };
        }

        /// <summary>
        /// Intervals must be positive; zero or less throws ArgumentOutOfRangeException.
        /// </summary>
        private void ValidateTimerInterval(double interval)
        {
            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), "interval should be greater than 0");
            }
        }
    }
}
