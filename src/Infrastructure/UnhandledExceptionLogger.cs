/*
 * Web API exception logger that writes each unhandled exception, with its stack trace via
 * ToString, to the logger as an error; it leaves the response to other handlers.
 */
using NationalInstruments.SystemLink.Logging;
using System;
using System.Web.Http.ExceptionHandling;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public class UnhandledExceptionLogger : ExceptionLogger
    {
        private readonly ILogger _logger;

        public UnhandledExceptionLogger(
            ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override void Log(ExceptionLoggerContext context)
        {
            _logger.LogError(context.Exception.ToString());
        }
    }
}
