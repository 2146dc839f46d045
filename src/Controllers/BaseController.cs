/*
 * Gives API controllers the caller's AuthResult, taken from the request properties, plus helpers
 * to run a FluentValidation validator and turn a failure into a 400 response.
 */
using FluentValidation;
using FluentValidation.Results;
using NationalInstruments.LicenseService.Model;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.SystemLink.Auth;
using System.Net;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;

namespace NationalInstruments.LicenseService.WebApi.Controllers
{
	public class BaseController : ApiController
	{
		private const string AuthResultKey = "AuthResult";

		public AuthResult AuthResult { get; set; }

		protected override void Initialize(HttpControllerContext controllerContext)
		{
			controllerContext.Request.Properties.TryGetValue(AuthResultKey, out object authResult);

			// Stays null when no entry is stored under AuthResult or the entry holds another type.
			AuthResult = authResult as AuthResult;

			base.Initialize(controllerContext);
		}

		protected bool Validate<T>(T request, IValidator<T> validator, out SkylineError error)
		{
			if (request == null)
			{
				// A missing body gets the generic validation error without calling the validator.
				error = Errors.ValidationError;
				return false;
			}
			
			ValidationResult results = validator.Validate(request);
			
			if (!results.IsValid)
			{
				// All validator failures are reduced to one SkylineError for the response.
				error = SkylineErrorValidator.GetError(results.Errors);
				return false;
			}

			error = null;
			return true;
		}

		protected IHttpActionResult BadRequest(SkylineError error)
		{
			return ResponseMessage(ErrorResponse.Create(HttpStatusCode.BadRequest, error));
		}
	}
}
