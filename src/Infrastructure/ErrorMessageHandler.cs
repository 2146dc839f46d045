/*
 * Delegating handler that lets the inner pipeline produce a response first, then replaces any 405
 * or 404 with a JSON error body from ErrorResponse and passes every other response through
 * unchanged.
 */
using NationalInstruments.LicenseService.Model;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public class ErrorMessageHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the status code of the inner response is inspected; the original body of a 404
            // or 405 is dropped.
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                return ErrorResponse.Create(HttpStatusCode.MethodNotAllowed, Errors.MethodNotAllowed);
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return ErrorResponse.Create(HttpStatusCode.NotFound, Errors.NotFound);
            }

            return response;
        }
    }
}
