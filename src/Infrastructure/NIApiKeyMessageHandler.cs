/*
 * Delegating handler that, when a request carries an X-NI-API-KEY header, validates the key
 * through the user services client and stores the AuthResult in the request properties under
 * "AuthResult", where NIApiKeyAuthorizeAttribute reads it. For a valid key it also adds the org
 * and user ids to the logger metadata. Requests without the header pass on with nothing stored,
 * which the attribute treats as unauthorized.
 */
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public class NIApiKeyMessageHandler : DelegatingHandler
    {
        private const string AuthResultKey = "AuthResult";
        private const string OrgIdKey = "orgId";
        private const string UserIdKey = "userId";
        private const string _header = "X-NI-API-KEY";

        private readonly IUserServicesClient _client;
        private readonly ILogger _logger;

        public NIApiKeyMessageHandler(
            IUserServicesClient client,
            ILogger logger)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Headers.TryGetValues(_header, out var apikeys) && apikeys.Any())
            {
                // When the header repeats, only its first value is checked.
                var apikey = apikeys.First();
                var result = await _client.AuthAsync(apikey).ConfigureAwait(false);

                if (result.Status == AuthStatus.ApiKeyValid)
                {
                    _logger.AddMetadata(OrgIdKey, result.Org.Id);
                    _logger.AddMetadata(UserIdKey, result.User.Id);
                }

                // Stored whatever the status, so the authorize attribute can reject invalid keys
                // itself.
                request.Properties[AuthResultKey] = result;
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
