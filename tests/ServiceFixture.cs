using Microsoft.Owin.Hosting;
using NationalInstruments.LicenseService.WebApi;
using NationalInstruments.SystemLink.Auth.Server;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The service reads its settings from environment variables, which every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.LicenseService.Tests
{
    /// <summary>
    /// Starts the user services stand-in and the service, as the README's start command does, on
    /// free localhost ports.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string FullAccessKey = "full-access-key";
        public const string ReadOnlyKey = "read-only-key";

        private readonly UserServicesServer _userServices;
        private readonly IDisposable _service;

        public ServiceFixture()
        {
            UserServicesUrl = $"http://localhost:{FreePort()}/";
            _userServices = new UserServicesServer(UserServicesUrl, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "userservices.json"));
            var port = FreePort();
            Environment.SetEnvironmentVariable("SYSTEMLINK_PORT", port.ToString());
            Environment.SetEnvironmentVariable("SKYLINE_USER_SERVICES_URL", UserServicesUrl);
            Environment.SetEnvironmentVariable("SKYLINE_LICENSE_WHITELISTEDAPIKEY", FullAccessKey);
            _service = WebApp.Start<Startup>($"http://localhost:{port}");
            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        }

        public string UserServicesUrl { get; }

        public HttpClient Client { get; }

        public Task<HttpResponseMessage> PostAsync(string path, string apiKey, string json)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            // A null key sends no header at all, which is how tests check the missing-key case.
            if (apiKey != null)
            {
                request.Headers.Add("X-NI-API-KEY", apiKey);
            }

            return Client.SendAsync(request);
        }

        public void Dispose()
        {
            Client.Dispose();
            _service.Dispose();
            _userServices.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped at once
            // so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
