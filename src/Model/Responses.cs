/*
 * Response bodies: every one derives from BaseResponse, whose Error stays null unless a
 * constructor or the setter gives one, and the status and check-out responses carry their results;
 * the check-in response carries only Error.
 */
using System.Collections.Generic;

namespace NationalInstruments.LicenseService.Model
{
    public class BaseResponse
    {
        public BaseResponse()
        {
        }

        public BaseResponse(SkylineError error)
        {
            Error = error;
        }

        public SkylineError Error { get; set; }
    }

    public class GetComponentStatusesResponse : BaseResponse
    {
        public GetComponentStatusesResponse(IEnumerable<ComponentStatus> statuses)
        {
            // Keeps the sequence it is handed, so a lazy LINQ query passed in runs again each time
            // Statuses is enumerated or serialized.
            Statuses = statuses;
        }

        public IEnumerable<ComponentStatus> Statuses { get; }
    }

    public class StartEvaluationResponse : BaseResponse
    {
        public StartEvaluationResponse(IEnumerable<ComponentStatus> statuses)
        {
            Statuses = statuses;
        }

        public IEnumerable<ComponentStatus> Statuses { get; }
    }

    public class CheckOutUserLicensesResponse : BaseResponse
    {
        public CheckOutUserLicensesResponse(IEnumerable<UserComponentStatus> successes, IEnumerable<UserComponentStatus> failures)
        {
            Successes = successes;
            Failures = failures;
        }

        public IEnumerable<UserComponentStatus> Successes { get; }

        public IEnumerable<UserComponentStatus> Failures { get; }
    }

    public class CheckInUserLicensesResponse : BaseResponse
    {
    }
}
