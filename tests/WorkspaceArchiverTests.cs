using NationalInstruments.LicenseService.WebApi.AppServices;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.LicenseService.WebApi.Services;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class WorkspaceArchiverTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public WorkspaceArchiverTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task ArchivesEnabledNonDefaultWorkspacesOnceBackoffReachesItsMaximum()
        {
            var logger = new Logger(new LoggerOptionsBuilder().Build());
            var userServices = new UserServicesClient(new Uri(_service.UserServicesUrl), new HttpClient(), logger);
            var licenseFacade = new LicenseFacade(new MetricLicenseClientDecorator(new NILicenseManagerClient(), logger), logger, new ComponentsCache());
            var archiver = new WorkspaceArchiver(new EnvironmentVariablesSettingsProvider(), userServices, licenseFacade, logger);

            // These BackoffMultiplierMax - 1 runs must leave all three workspaces enabled. If the
            // maximum were 4, runs 1 to 3 would change nothing and the fourth run, below, would
            // archive.
            for (var run = 1; run < WorkspaceArchiver.BackoffMultiplierMax; run++)
            {
                await archiver.RunAsync();
            }
            var enabledBefore = await EnabledWorkspacesAsync(userServices);
            await archiver.RunAsync();

            Assert.Equal(WorkspaceArchiver.BackoffMultiplierMax, archiver.BackoffMultiplier);
            Assert.Equal(new[] { "default-ws", "lab-ws", "line-ws" }, enabledBefore);
            Assert.Equal(new[] { "default-ws" }, await EnabledWorkspacesAsync(userServices));
        }

        private static async Task<string[]> EnabledWorkspacesAsync(IUserServicesClient userServices)
        {
            var org = await userServices.GetSystemLinkOrgAsync(ServiceFixture.FullAccessKey);
            return org.Workspaces.Where(w => w.Enabled).Select(w => w.Id).ToArray();
        }
    }
}
