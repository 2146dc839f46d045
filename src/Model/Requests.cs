/*
 * Request bodies for four operations: each names the components to act on, the evaluation request
 * adds whether versions must match exactly, and the check-out and check-in requests add the users.
 */
using System.Collections.Generic;

namespace NationalInstruments.LicenseService.Model
{
    public class GetComponentStatusesRequest
    {
        public List<ComponentStatusRequest> Components { get; set; }
    }

    public class StartEvaluationRequest
    {
        public List<ComponentStatusRequest> Components { get; set; }

        public bool RequireExactVersion { get; set; }
    }

    public class CheckOutUserLicensesRequest
    {
        public List<ComponentStatusRequest> Components { get; set; }

        public List<string> Users { get; set; }
    }

    public class CheckInUserLicensesRequest
    {
        public List<ComponentStatusRequest> Components { get; set; }

        public List<string> Users { get; set; }
    }
}
