/*
 * Exercises the running service over HTTP through the class-wide ServiceFixture. The tests cover
 * the root listing, the four component actions, API-key checks, request validation that names the
 * failing field, and JSON answers for unknown routes, wrong methods and thrown exceptions. They
 * also cover the Swagger document and page, and Program.Main on a port of its own. Every response
 * goes through ReadAsync, which asserts the status code and a JSON content type before parsing, so
 * error answers must be JSON too.
 */
using NationalInstruments.LicenseService.WebApi;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// A property fragment without braces, so callers wrap it in {} and can append more
        /// properties such as requireExactVersion or users.
        /// </summary>
        private const string TwoComponents = @"""components"":[{""name"":""A"",""version"":""1.0""},{""name"":""B"",""version"":""2.0""}]";

        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RootEndpointListsOperationsWithoutKey()
        {
            // Sent with no API key header, since the plain client adds none.
            var body = await ReadAsync(await _service.Client.GetAsync("nilicense/"), HttpStatusCode.OK);

            Assert.True((bool)body["v1"]["operations"]["read-licenses"]["available"]);
            Assert.True((bool)body["v1"]["operations"]["update-licenses"]["available"]);
        }

        [Theory]
        [InlineData("statuses", "")]
        [InlineData("evaluate", @",""requireExactVersion"":true")]
        public async Task StatusesAndEvaluationAnswerOneRefusedStatusPerComponent(string action, string extra)
        {
            var response = await _service.PostAsync("nilicense/v1/components/" + action, ServiceFixture.FullAccessKey, "{" + TwoComponents + extra + "}");

            var statuses = (await ReadAsync(response, HttpStatusCode.OK))["statuses"];
            // Statuses come back in request order, one per component, each refused as notFound.
            Assert.Equal(new[] { "A 1.0 notFound", "B 2.0 notFound" }, statuses.Select(s => $"{s["name"]} {s["version"]} {s["status"]}"));
        }

        [Fact]
        public async Task CheckoutAnswersAFailurePerComponentAndUser()
        {
            var response = await _service.PostAsync("nilicense/v1/components/checkout-user-licenses", ServiceFixture.FullAccessKey, "{" + TwoComponents + @",""users"":[""u1"",""u2""]}");

            var body = await ReadAsync(response, HttpStatusCode.OK);
            Assert.Empty(body["successes"]);
            // Two components times two users give four failures, listed per component and, within
            // each component, per user.
            Assert.Equal(new[] { "u1 A", "u2 A", "u1 B", "u2 B" }, body["failures"].Select(f => $"{f["user"]} {f["status"]["name"]}"));
        }

        [Fact]
        public async Task CheckinAnswersOk()
        {
            var response = await _service.PostAsync("nilicense/v1/components/checkin-user-licenses", ServiceFixture.FullAccessKey, "{" + TwoComponents + @",""users"":[""u1""]}");

            await ReadAsync(response, HttpStatusCode.OK);
        }

        [Theory]
        [InlineData("statuses", null)]
        [InlineData("statuses", "unknown-key")]
        [InlineData("evaluate", ServiceFixture.ReadOnlyKey)]
        public async Task KeyMissingRefusedOrWithoutTheActionIsUnauthorized(string action, string apiKey)
        {
            var response = await _service.PostAsync("nilicense/v1/components/" + action, apiKey, "{" + TwoComponents + "}");

            Assert.Equal("Skyline.Unauthorized", (string)(await ReadAsync(response, HttpStatusCode.Unauthorized))["error"]["name"]);
        }

        /// <summary>
        /// A null field means the error must carry no args. LONG is replaced by 256 x's before
        /// sending. A missing version in the second component is reported as components[1].version,
        /// and an empty user name counts as a missing field.
        /// </summary>
        [Theory]
        [InlineData("statuses", "", "Skyline.ValidationError", null)]
        [InlineData("statuses", "{}", "Skyline.RequiredField", "components")]
        [InlineData("statuses", @"{""components"":[{""name"":""LONG"",""version"":""1""}]}", "Skyline.StringTooLong", "components[0].name")]
        [InlineData("evaluate", @"{""components"":[{""name"":""a"",""version"":""1""},{""name"":""a""}]}", "Skyline.RequiredField", "components[1].version")]
        [InlineData("checkout-user-licenses", @"{""components"":[]}", "Skyline.RequiredField", "users")]
        [InlineData("checkout-user-licenses", @"{""components"":[],""users"":[""LONG""]}", "Skyline.StringTooLong", "users[0]")]
        [InlineData("checkin-user-licenses", @"{""components"":[],""users"":[""""]}", "Skyline.RequiredField", "users[0]")]
        public async Task InvalidRequestIsRefusedNamingTheField(string action, string json, string error, string field)
        {
            var response = await _service.PostAsync("nilicense/v1/components/" + action, ServiceFixture.FullAccessKey, json.Replace("LONG", new string('x', 256)));

            var body = await ReadAsync(response, HttpStatusCode.BadRequest);
            Assert.Equal(error, (string)body["error"]["name"]);
            Assert.Equal(field == null ? new string[0] : new[] { field }, body["error"]["args"].Select(a => (string)a));
        }

        [Fact]
        public async Task UnknownPathAndWrongMethodAnswerJsonErrors()
        {
            var notFound = await ReadAsync(await _service.Client.GetAsync("nilicense/nothing"), HttpStatusCode.NotFound);
            // The statuses action only takes POST, so a GET reaches a known route with the wrong
            // method and must answer 405.
            var notAllowed = await ReadAsync(await _service.Client.GetAsync("nilicense/v1/components/statuses"), HttpStatusCode.MethodNotAllowed);

            Assert.Equal("Skyline.NotFound", (string)notFound["error"]["name"]);
            Assert.Equal("Skyline.MethodNotAllowed", (string)notAllowed["error"]["name"]);
        }

        [Fact]
        public async Task ExceptionInAnActionAnswersJsonInternalServerError()
        {
            // A null element in components makes the action throw, and the service must still turn
            // that into a JSON 500.
            var response = await _service.PostAsync("nilicense/v1/components/statuses", ServiceFixture.FullAccessKey, @"{""components"":[null]}");

            Assert.Equal("Skyline.InternalServerError", (string)(await ReadAsync(response, HttpStatusCode.InternalServerError))["error"]["name"]);
        }

        [Fact]
        public async Task SwaggerServesADocumentOfTheComponentEndpointsAndAPage()
        {
            var paths = (JObject)(await ReadAsync(await _service.Client.GetAsync("swagger/docs/v1"), HttpStatusCode.OK))["paths"];

            // Swagger lists these paths with a capital C. Only those routes are kept, cut to their
            // last segment and sorted, so the comparison does not depend on the document's order.
            Assert.Equal(new[] { "checkin-user-licenses", "checkout-user-licenses", "evaluate", "statuses" },
                paths.Properties().Select(p => p.Name).Where(p => p.StartsWith("/nilicense/v1/Components/")).Select(p => p.Split('/').Last()).OrderBy(p => p));
            Assert.Equal(HttpStatusCode.OK, (await _service.Client.GetAsync("swagger/ui/index")).StatusCode);
        }

        [Fact]
        public async Task ProgramServesOnTheConfiguredPort()
        {
            var port = ServiceFixture.FreePort();
            // Program.Main takes its port from SYSTEMLINK_PORT, so the variable is set before the
            // thread starts. The thread runs in the background so it cannot keep the test process
            // alive after the run.
            Environment.SetEnvironmentVariable("SYSTEMLINK_PORT", port.ToString());
            new Thread(Program.Main) { IsBackground = true }.Start();

            using (var client = new HttpClient())
            {
                // The server needs time to start, so connection failures are retried every 100 ms.
                // Once attempt reaches 50 the filter stops catching, so after 51 tries, about five
                // seconds, the exception fails the test.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        await ReadAsync(await client.GetAsync($"http://localhost:{port}/nilicense/"), HttpStatusCode.OK);
                        return;
                    }
                    catch (HttpRequestException) when (attempt < 50)
                    {
                        await Task.Delay(100);
                    }
                }
            }
        }

        private static async Task<JObject> ReadAsync(HttpResponseMessage response, HttpStatusCode expected)
        {
            Assert.Equal(expected, response.StatusCode);
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
