/*
 * Tests LicenseFacade over a fake ILicenseClient. The fake records the demo-start mode of each
 * CheckOut call and answers every component as NotFound, or answers with no statuses when
 * AnswerNothing is set. xUnit builds a new instance for each test, so each test starts with a
 * fresh fake and facade. The caching tests use GUID component names so that no earlier request can
 * already have a status for them.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.LicenseService.WebApi.AppServices;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class LicenseFacadeTests
    {
        private readonly RefusingLicenseClient _licenseClient = new RefusingLicenseClient();
        private readonly LicenseFacade _facade;

        public LicenseFacadeTests()
        {
            _facade = new LicenseFacade(_licenseClient, new Logger(new LoggerOptionsBuilder().Build()), new ComponentsCache());
        }

        [Fact]
        public void RepeatedStatusRequestIsServedFromTheCache()
        {
            var name = Guid.NewGuid().ToString();

            // The first call must reach the client and fill the cache. The second call, for the
            // same name and version, must not reach it, so the count stays at 1 while the status
            // is still the client's NotFound.
            _facade.GetComponentsStatuses("org", new[] { new ComponentStatusRequest(name, "1.0") });
            var statuses = _facade.GetComponentsStatuses("org", new[] { new ComponentStatusRequest(name, "1.0") });

            Assert.Equal(1, _licenseClient.CheckOutCalls);
            Assert.Equal(LicenseStatus.NotFound, statuses.Single().Status);
        }

        [Fact]
        public void EvaluationIsNotServedARefusalCachedByAStatusQuery()
        {
            var request = new ComponentStatusRequest(Guid.NewGuid().ToString(), "1.0");

            _facade.GetComponentsStatuses("org", new[] { request });
            _facade.StartEvaluation("org", new[] { request }, requireExactVersion: false);

            // The status query checks out with NoDemoStart. The evaluation, with
            // requireExactVersion false, must not reuse that cached refusal: it has to call the
            // client again with DemoStartAny, so two modes are recorded in this order.
            Assert.Equal(new[] { DemoStart.NoDemoStart, DemoStart.DemoStartAny }, _licenseClient.DemoStartModes.ToArray());
        }

        [Fact]
        public void SameComponentAskedTwiceGetsAStatusForEach()
        {
            var name = Guid.NewGuid().ToString();

            var statuses = _facade.GetComponentsStatuses("org", new[] { new ComponentStatusRequest(name, "1.0"), new ComponentStatusRequest(name, "1.0") });

            // Two identical requests must give two statuses, not one merged entry.
            Assert.Equal(2, statuses.Count(s => s.Name == name));
        }

        [Fact]
        public void StatusMissingFromTheClientIsNotAvailable()
        {
            _licenseClient.AnswerNothing = true;

            var status = _facade.GetComponentsStatuses("org", new[] { new ComponentStatusRequest("missing", "2.0") }).Single();

            // When the client returns nothing, the facade still answers the request with its name
            // and version and marks it NotAvailable.
            Assert.Equal(("missing", "2.0", LicenseStatus.NotAvailable), (status.Name, status.Version, status.Status));
        }

        /// <summary>
        /// Counts checkouts and refuses every component, or answers nothing.
        /// </summary>
        private class RefusingLicenseClient : ILicenseClient
        {
            public bool AnswerNothing { get; set; }

            public List<DemoStart> DemoStartModes { get; } = new List<DemoStart>();

            /// <summary>
            /// One mode is recorded per CheckOut call, so the list's length is the call count.
            /// </summary>
            public int CheckOutCalls => DemoStartModes.Count;

            public IEnumerable<ComponentStatus> CheckOut(string orgId, IEnumerable<ComponentStatusRequest> requests, DemoStart demoStartMode)
            {
                DemoStartModes.Add(demoStartMode);
                return AnswerNothing
                    ? new ComponentStatus[0]
                    : requests.Select(r => new ComponentStatus(r.Name, r.Version, LicenseStatus.NotFound, -1, false)).ToList();
            }

            public CheckOutUserLicensesResult CheckOutUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
            {
                throw new NotSupportedException();
            }

            public void CheckInUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
            {
                throw new NotSupportedException();
            }
        }
    }
}
