/*
 * Exposes four POST actions under components, each validating its body, reading the organization
 * id from the caller's AuthResult and handing the components to the license facade. Statuses and
 * evaluate return one status per requested component, checkout returns per-user successes and
 * failures, and check-in returns an empty response. Invalid bodies get a 400 with the validation
 * error before the facade is called.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.LicenseService.WebApi.AppServices;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.LicenseService.WebApi.Validators;
using Swashbuckle.Swagger.Annotations;
using System.Net;
using System.Web.Http;

namespace NationalInstruments.LicenseService.WebApi.Controllers
{
	// POST /components/statuses
	// POST /components/evaluate
	// POST /components/checkout-user-licenses
	// POST /components/checkin-user-licenses
	public class ComponentsController : BaseController
	{
		/// <summary>
		/// Set once in the constructor and used by every action.
		/// </summary>
		private ILicenseFacade _licenseFacade;

		public ComponentsController(ILicenseFacade licenseFacade)
		{
			_licenseFacade = licenseFacade;
		}

		[HttpPost]
		[ActionName("statuses")]
		[NIApiKeyAuthorize("license:Read", skipValidation: true)]
		[SwaggerResponse(HttpStatusCode.OK, "GetComponentStatusesResponse", typeof(GetComponentStatusesResponse))]
		[SwaggerResponse(HttpStatusCode.BadRequest, "Bad Request", typeof(BaseResponse))]
		[SwaggerResponse(HttpStatusCode.Unauthorized, "Unauthorized", typeof(BaseResponse))]
		public IHttpActionResult GetComponentStatuses(GetComponentStatusesRequest request)
		{
			// A new validator is built on each call; a null body fails here with the generic
			// validation error.
			if (!Validate(request, new GetComponentStatusesRequestValidator(), out SkylineError error))
			{
				return BadRequest(error);
			}

			// Runs with no demo start, so cached NotFound statuses are returned as they are.
			var result = _licenseFacade.GetComponentsStatuses(AuthResult.Org.Id, request.Components);

			return Ok(new GetComponentStatusesResponse(result));
		}

		[HttpPost]
		[ActionName("evaluate")]
		[NIApiKeyAuthorize("license:Evaluate", skipValidation: true)]
		[SwaggerResponse(HttpStatusCode.OK, "StartEvaluationResponse", typeof(StartEvaluationResponse))]
		[SwaggerResponse(HttpStatusCode.BadRequest, "Bad Request", typeof(BaseResponse))]
		[SwaggerResponse(HttpStatusCode.Unauthorized, "Unauthorized", typeof(BaseResponse))]
		public IHttpActionResult StartEvaluation(StartEvaluationRequest request)
		{
			if (!Validate(request, new StartEvaluationRequestValidator(), out SkylineError error))
			{
				return BadRequest(error);
			}

			// RequireExactVersion selects an exact or any-version demo start, and a cached
			// NotFound status is checked out again rather than reused.
			var result = _licenseFacade.StartEvaluation(AuthResult.Org.Id, request.Components, request.RequireExactVersion);

			return Ok(new StartEvaluationResponse(result));
		}

		[HttpPost]
		[ActionName("checkout-user-licenses")]
		[NIApiKeyAuthorize("license:Checkout", skipValidation: true)]
		[SwaggerResponse(HttpStatusCode.OK, "CheckOutUserLicensesResponse", typeof(CheckOutUserLicensesResponse))]
		[SwaggerResponse(HttpStatusCode.BadRequest, "Bad Request", typeof(BaseResponse))]
		[SwaggerResponse(HttpStatusCode.Unauthorized, "Unauthorized", typeof(BaseResponse))]
		public IHttpActionResult CheckOutUserLicenses(CheckOutUserLicensesRequest request)
		{
			if (!Validate(request, new CheckOutUserLicensesRequestValidator(), out SkylineError error))
			{
				return BadRequest(error);
			}

			// Goes straight to the license client without the status cache.
			var result = _licenseFacade.CheckOutUserLicenses(AuthResult.Org.Id, request.Components, request.Users);

			// Returns 200 OK even when every user lands in Failures; the split is carried in the
			// body.
			return Ok(new CheckOutUserLicensesResponse(result.Successes, result.Failures));
		}

		[HttpPost]
		[ActionName("checkin-user-licenses")]
		[NIApiKeyAuthorize("license:Checkin", skipValidation: true)]
		[SwaggerResponse(HttpStatusCode.OK, "CheckInUserLicensesResponse", typeof(CheckInUserLicensesResponse))]
		[SwaggerResponse(HttpStatusCode.BadRequest, "Bad Request", typeof(BaseResponse))]
		[SwaggerResponse(HttpStatusCode.Unauthorized, "Unauthorized", typeof(BaseResponse))]
		public IHttpActionResult CheckInUserLicenses(CheckInUserLicensesRequest request)
		{
			if (!Validate(request, new CheckInUserLicensesRequestValidator(), out SkylineError error))
			{
				return BadRequest(error);
			}

			_licenseFacade.CheckInUserLicenses(AuthResult.Org.Id, request.Components, request.Users);

			// CheckInUserLicenses returns nothing, so success is signalled only by the 200 status.
			return Ok(new CheckInUserLicensesResponse());
		}
	}
}
