// Stand-in for the OWIN self-host (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener
// and Microsoft.AspNet.WebApi.Owin), which is not served here: WebApp.Start serves a URL with
// System.Net.HttpListener and passes each request through the Web API HttpServer that the startup
// class set up with UseWebApi.
using Owin;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Owin's IAppBuilder builds a middleware pipeline through Use and Build and has no
        /// Handler; this one holds a single message handler, which the listener passes every
        /// request to.
        /// </summary>
        HttpMessageHandler Handler { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // Owin's UseWebApi appends Web API as one middleware, while this replaces Handler, so
            // a second call discards the first HttpServer.
            app.Handler = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Creates TStartup, calls its Configuration(IAppBuilder), and serves url until disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url) where TStartup : new()
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(new TStartup(), new object[] { app });
            return new HttpListenerServer(url, app.Handler);
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Handler { get; set; }
        }
    }

    /// <summary>
    /// Serves a URL with System.Net.HttpListener, passing each request to a message handler.
    /// </summary>
    internal sealed class HttpListenerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HttpMessageInvoker _invoker;

        public HttpListenerServer(string url, HttpMessageHandler handler)
        {
            _invoker = new HttpMessageInvoker(handler);
            _listener.Prefixes.Add(url.TrimEnd('/') + "/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
            _invoker.Dispose();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(context));
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
            {
                Content = new StreamContent(context.Request.InputStream)
            };
            foreach (var name in context.Request.Headers.AllKeys)
            {
                var values = context.Request.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, values);
                }
            }

            using (var response = await _invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                {
                    context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                }

                var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Answers each request with a function of it.
    /// </summary>
    internal class ResponseHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

        public ResponseHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
        {
            _respond = respond;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(_respond(request));
        }
    }
}
