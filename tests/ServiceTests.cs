using Newtonsoft.Json.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RootEndpointListsOperationsWithoutKey()
        {
            var response = await _service.Client.GetAsync("nilicense/");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True((bool)body["v1"]["operations"]["read-licenses"]["available"]);
            Assert.True((bool)body["v1"]["operations"]["update-licenses"]["available"]);
        }
    }
}
