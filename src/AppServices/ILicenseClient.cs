/*
 * Declares license operations for an organization's components: a checkout with a demo-start
 * choice that yields component statuses, and checkout and check-in of the same component licenses
 * for a set of users.
 */
using System.Collections.Generic;
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public interface ILicenseClient
    {
        IEnumerable<ComponentStatus> CheckOut(string orgId, IEnumerable<ComponentStatusRequest> requests,
            DemoStart demoStartMode);

        CheckOutUserLicensesResult CheckOutUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users);

        void CheckInUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users);
    }
}
