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
        public void RecurringRunsSlowDownByTheJobsBackoffMultiplier()
        {
            var job = new CountingJob();
            new JobScheduler(100, new Logger(new LoggerOptionsBuilder().Build())).Start(job);

            // Runs at about 100, 300, 700 and 1500 ms; without the backoff, twelve would run.
            Thread.Sleep(1200);

            Assert.InRange(job.Runs, 2, 5);
        }

        private class CountingJob : IJob
        {
            private int _runs;

            public int Runs => _runs;

            public int BackoffMultiplier => 2;

            public Task RunAsync()
            {
                Interlocked.Increment(ref _runs);
                return Task.CompletedTask;
            }
        }
    }
}
