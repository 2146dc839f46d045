/*
 * Starts a self-hosted OWIN web server on localhost at the configured port, with Startup supplying
 * the pipeline, and keeps it running.
 */
using System.Threading;
using Microsoft.Owin.Hosting;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.SystemLink.Logging;

namespace NationalInstruments.LicenseService.WebApi
{
    public static class Program
    {
        public static void Main()
        {
            var settingsProvider = SettingsProviderFactory.Create();
            var loggerOptionsBuilder = new LoggerOptionsBuilder().WithLogLevel(settingsProvider.LogLevel);
            var log = new Logger(loggerOptionsBuilder.Build());
            log.LogInfo("Starting web server...");
            var baseAddress = $"http://localhost:{settingsProvider.Port}";
            using (WebApp.Start<Startup>(baseAddress))
            {
                log.LogInfo($"Server running at {baseAddress} - press Ctrl+C to quit. ");
                // Sleeping without end keeps the using block open, so the server is never disposed
                // while the process runs.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
