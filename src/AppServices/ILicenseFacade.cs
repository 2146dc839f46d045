/*
 * Declares the component-license operations for an organization: reading statuses, starting an
 * evaluation with an exact-version flag, and checking user licenses out and in. The user checkout
 * and check-in take the same arguments as those on ILicenseClient.
 */
using System.Collections.Generic;
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public interface ILicenseFacade
    {
        IEnumerable<ComponentStatus> GetComponentsStatuses(string orgId,
            IEnumerable<ComponentStatusRequest> requests);

        IEnumerable<ComponentStatus> StartEvaluation(string orgId,
            IEnumerable<ComponentStatusRequest> requests, bool requireExactVersion);

        CheckOutUserLicensesResult CheckOutUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users);

        void CheckInUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users);
    }
}
