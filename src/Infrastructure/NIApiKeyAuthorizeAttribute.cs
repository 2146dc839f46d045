/*
 * Web API authorization filter that reads the AuthResult stored on the request by
 * NIApiKeyMessageHandler and answers 401 unless the API key was valid. When a required action is
 * given, it also checks the key's policies, either against the global workspace resource or for
 * the action alone.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.SystemLink.Auth;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public sealed class NIApiKeyAuthorizeAttribute : System.Web.Http.AuthorizeAttribute
    {
        private const string AuthResultKey = "AuthResult";
        private const string GlobalWorkspace = "global";

        private string _requiredAction;
        private bool _global;

        public NIApiKeyAuthorizeAttribute(string requiredAction = null, bool global = false, bool skipValidation = false)
        {
            _requiredAction = requiredAction;
            _global = global;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            actionContext.Request.Properties.TryGetValue(AuthResultKey, out object authResultObj);
            var authResult = authResultObj as AuthResult;

            // A missing property means no X-NI-API-KEY header was sent; any status other than
            // ApiKeyValid is rejected the same way.
            if (authResult == null || authResult.Status != AuthStatus.ApiKeyValid)
            {
                actionContext.Response = UnauthorizedResponse();
                return;
            }

            // With no required action, a valid key alone is enough.
            if (string.IsNullOrEmpty(_requiredAction) == false && IsAllowed(authResult) == false)
            {
                actionContext.Response = UnauthorizedResponse();
            }
        }

        private bool IsAllowed(AuthResult authResult)
        {
            // Global actions must be granted on the "global" resource; otherwise only HasAction is
            // consulted, with no resource passed.
            if (_global)
            {
                return PolicyEvaluator.IsAllowed(new ResourceId(GlobalWorkspace), _requiredAction, authResult.Policies);
            }
            else
            {
                return PolicyEvaluator.HasAction(_requiredAction, authResult.Policies);
            }
        }

        private HttpResponseMessage UnauthorizedResponse()
        {
            return ErrorResponse.Create(HttpStatusCode.Unauthorized, Errors.Unauthorized);
        }
    }
}
