/*
 * Implements ILicenseClient over one static license manager Client, turning component requests
 * into CheckoutRequest objects and the checkout results back into ComponentStatus values. CheckOut
 * reloads license information, checks out all components in one call with a mapped demo-start
 * mode, and builds one status per request in input order. The user methods expand every component
 * against every user and check out or check in through the server product; checkout then splits
 * the results into failed and succeeded lists. Both checkout paths build each status through
 * GetComponentStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NationalInstruments.LicenseManagement;
using NationalInstruments.LicenseService.Model;
using Version = NationalInstruments.LicenseManagement.Version;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public class NILicenseManagerClient : ILicenseClient
    {
        /// <summary>
        /// Static, so every instance and every call uses this one client created with the current
        /// culture.
        /// </summary>
        private static readonly Client NilmClient = new Client(CultureInfo.CurrentCulture);

        /// <summary>
        /// Maps the service's demo-start choice to the license manager's mode; any value not listed
        /// here falls back to SwitchToEvaluation.
        /// </summary>
        private static readonly Dictionary<DemoStart, DemoStartMode>
            StartDemoEnumMap = new Dictionary<DemoStart, DemoStartMode>
            {
                {DemoStart.DemoStartAny, DemoStartMode.Automatic},
                {DemoStart.NoDemoStart, DemoStartMode.Manual},
                {DemoStart.DemoStartExact, DemoStartMode.SwitchToEvaluation},
            };

        /// <summary>
        /// Read in reverse by GetLicenseServiceLicenseStatus, which looks up a key from its
        /// checkout status; each value appears once, so the lookup finds a single key.
        /// </summary>
        private static readonly Dictionary<LicenseStatus, CheckoutStatus>
            LicenseStatusEnumMap =
                new Dictionary<LicenseStatus, CheckoutStatus>
                {
                    {LicenseStatus.Valid, CheckoutStatus.Success},
                    {
                        LicenseStatus.SuccessConcurrentLimitReached,
                        CheckoutStatus.SuccessConcurrentLimitReached
                    },
                    {LicenseStatus.Expired, CheckoutStatus.Expired},
                    {LicenseStatus.NotFound, CheckoutStatus.Failure}
                };

        public IEnumerable<ComponentStatus> CheckOut(
            string orgId,
            IEnumerable<ComponentStatusRequest> requests,
            DemoStart demoStartMode
        )
        {
            // Runs before every checkout on the shared client, so each call works from freshly
            // loaded license information.
            NilmClient.ReloadLicenseInformation();
            // ToList keeps these exact CheckoutRequest instances, which are passed to Checkout and
            // later used to look up results; enumerating the Select again would build new objects.
            var checkOutRequests = requests
                .Select(r => new CheckoutRequest(r.Name, new Version(r.Version)))
                .ToList();
            var demoMode = GetLicenseManagerDemoStartMode(demoStartMode);
            var checkoutResults =
                NilmClient.Checkout(checkOutRequests, demoMode);
            var componentStatuses = new List<ComponentStatus>();
            // Requests are walked in the same order used to build checkOutRequests, so index pairs
            // each request with its own CheckoutRequest, e.g. the third request reads
            // checkOutRequests[2].
            var index = 0;
            foreach (var r in requests)
            {
                var componentStatus =
                    GetComponentStatus(r, checkOutRequests[index], checkoutResults);
                componentStatuses.Add(componentStatus);
                index++;
            }

            return componentStatuses;
        }

        public CheckOutUserLicensesResult CheckOutUserLicenses(
            string orgId,
            IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users
        )
        {
            // One entry per component and user pair, e.g. 2 components and 3 users give 6 checkout
            // requests.
            var licenseRequests = ConvertToLicenseRequests(requests, users);
            var checkoutResults =
                NilmClient.CheckoutUsingServerProduct(licenseRequests.Select(r => r.CheckOutRequest));
            var checkOutUserLicenses = new List<UserComponentStatus>();
            var failedCheckout = new List<UserComponentStatus>();
            foreach (var lr in licenseRequests)
            {
                var componentStatus =
                    GetComponentStatus(lr.ServiceRequest, lr.CheckOutRequest, checkoutResults);

                var userComponentStatus =
                    new UserComponentStatus(lr.CheckOutRequest.ClientId, componentStatus);
                // Only Failure goes to the failed list; Success, SuccessConcurrentLimitReached,
                // Expired and every other status count as checked out.
                if (checkoutResults.GetStatus(lr.CheckOutRequest) == CheckoutStatus.Failure)
                {
                    failedCheckout.Add(userComponentStatus);
                }
                else
                {
                    checkOutUserLicenses.Add(userComponentStatus);
                }
            }

            return new CheckOutUserLicensesResult(checkOutUserLicenses, failedCheckout);
        }

        public void CheckInUserLicenses(
            string orgId,
            IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users
        )
        {
            // Uses the same component-by-user expansion as checkout, so a check-in with identical
            // arguments covers the same pairs.
            var licenseRequests = ConvertToLicenseRequests(requests, users);

            NilmClient.CheckinUsingServerProduct(licenseRequests.Select(r => r.CheckOutRequest));
        }

        /// <summary>
        /// Reads three things from the checkout results for one request: the mapped license status,
        /// the remaining days (-1 when unknown) and whether the license came from a server; name
        /// and version come from the original service request.
        /// </summary>
        private ComponentStatus GetComponentStatus(
            ComponentStatusRequest request,
            CheckoutRequest checkOutRequest,
            CheckoutResults checkOutResults
        )
        {
            var checkoutStatus = checkOutResults.GetStatus(checkOutRequest);
            var licenseServiceLicenseStatus = GetLicenseServiceLicenseStatus(checkoutStatus);
            var remainingLicensedDays =
                GetRemainingLicensedDays(checkOutRequest, checkOutResults, checkoutStatus);
            var isCheckedOutFromNetwork = checkOutResults.IsCheckoutFromServer(checkOutRequest);
            return new ComponentStatus(request.Name, request.Version, licenseServiceLicenseStatus,
                remainingLicensedDays, isCheckedOutFromNetwork);
        }

        /// <summary>
        /// All users of one component come before the next component, e.g. components A, B and
        /// users u1, u2 give A-u1, A-u2, B-u1, B-u2; an empty requests or users list yields an
        /// empty result.
        /// </summary>
        private IEnumerable<LicenseRequest> ConvertToLicenseRequests(IEnumerable<ComponentStatusRequest> requests,
            IEnumerable<string> users)
        {
            var licenseRequests = new List<LicenseRequest>();
            foreach (var request in requests)
            {
                foreach (var user in users)
                {
                    var licenseRequest = new LicenseRequest(request,
                        new CheckoutRequest(request.Name, new Version(request.Version), user));
                    licenseRequests.Add(licenseRequest);
                }
            }

            return licenseRequests;
        }

        private int GetRemainingLicensedDays(
            CheckoutRequest checkOutRequest,
            CheckoutResults checkOutResults,
            CheckoutStatus checkOutStatus
        )
        {
            // A Failure never asks for an expiry date, and a null or DateTime.MinValue date is
            // treated as having no expiry information, giving -1.
            DateTime? whenDoesSuccessExpire = checkOutStatus == CheckoutStatus.Failure
                ? null
                : checkOutResults.WhenDoesSuccessExpire(checkOutRequest);
            if (whenDoesSuccessExpire != null && whenDoesSuccessExpire != DateTime.MinValue)
            {
                // The expiry is moved to local time before subtracting local now, and Days
                // truncates toward zero, so an expiry 36 hours ahead gives 1 and one 12 hours past
                // gives 0.
                return (whenDoesSuccessExpire.Value.ToLocalTime() - DateTime.Now).Days;
            }

            return -1; // no licence information
        }

        private static DemoStartMode GetLicenseManagerDemoStartMode(DemoStart licenseServiceDemoStartMode)
        {
            if (StartDemoEnumMap.TryGetValue(licenseServiceDemoStartMode, out var demoStartMode))
            {
                return demoStartMode;
            }

            // A DemoStart value missing from the map, such as a cast integer, is handled the same
            // way as DemoStartExact.
            return DemoStartMode.SwitchToEvaluation;
        }

        private static LicenseStatus GetLicenseServiceLicenseStatus(CheckoutStatus licenseManagerCheckOutStatus)
        {
            if (LicenseStatusEnumMap.ContainsValue(licenseManagerCheckOutStatus))
            {
                // Reverse lookup, e.g. Success gives Valid and Failure gives NotFound; a status
                // that has no entry also becomes NotFound.
                return LicenseStatusEnumMap.First(x => x.Value == licenseManagerCheckOutStatus).Key;
            }

            return LicenseStatus.NotFound;
        }

        /// <summary>
        /// Keeps the caller's request beside the CheckoutRequest built for one user, so results
        /// looked up by that CheckoutRequest are reported with the original name and version.
        /// </summary>
        private class LicenseRequest
        {
            public LicenseRequest(ComponentStatusRequest serviceRequest, CheckoutRequest checkOutRequest)
            {
                ServiceRequest = serviceRequest;
                CheckOutRequest = checkOutRequest;
            }

            public ComponentStatusRequest ServiceRequest { get; }
            public CheckoutRequest CheckOutRequest { get; }
        }
    }
}
