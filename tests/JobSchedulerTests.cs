using NationalInstruments.LicenseService.WebApi.Services;
using NationalInstruments.SystemLink.Logging;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class JobSchedulerTests
    {
        [Fact]
        public void RecurringRunsSlowDownByTheJobsBackoffMultiplierAndRecoverWhenItFallsBack()
        {
            var job = new CountingJob();
            new JobScheduler(100, new Logger(new LoggerOptionsBuilder().Build())).Start(job);

            // Runs at about 100 and 500 ms, then every 100 ms: eight by 1250 ms. Without the
            // backoff twelve would run; without the recovery, three.
            Thread.Sleep(1250);

            Assert.InRange(job.Runs, 6, 9);
        }

        private class CountingJob : IJob
        {
            private int _runs;

            public int Runs => _runs;

            public int BackoffMultiplier => _runs == 1 ? 4 : 1;

            public Task RunAsync()
            {
                Interlocked.Increment(ref _runs);
                return Task.CompletedTask;
            }
        }
    }
}
