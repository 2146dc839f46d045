/*
 * Exception filter that logs the full exception text, stack trace included, and replaces the
 * action's response with a 500 JSON error, so the client sees only the generic error body.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public sealed class UnhandledExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILogger _logger;

        public UnhandledExceptionFilterAttribute(
            ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            _logger.LogError(actionExecutedContext.Exception.ToString());

            // Setting Response marks the exception as handled for Web API, so it is not rethrown
            // past this filter.
            actionExecutedContext.Response = InternalServerError();
            base.OnException(actionExecutedContext);
        }

        private HttpResponseMessage InternalServerError()
        {
            return ErrorResponse.Create(HttpStatusCode.InternalServerError, Errors.InternalServerError);
        }
    }
}
