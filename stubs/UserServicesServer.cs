// Stand-in for the user services server, a sign-in service that is not rebuilt here. It listens on
// a localhost URL and answers UserServicesClient's four calls from a JSON data file: API keys with
// their org, user and policies, and each org's workspaces. Unknown keys are refused with 401.
// Changes are kept in memory and logged, never written back to the file.
using NationalInstruments.SystemLink.Auth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Auth.Server
{
    public sealed class UserServicesServer : IDisposable
    {
        private const string WorkspacesPath = "/workspaces/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly UserServicesData _data;

        /// <param name="url">Where to listen, such as http://localhost:12801/</param>
        public UserServicesServer(string url, string dataFile)
        {
            _data = JsonConvert.DeserializeObject<UserServicesData>(File.ReadAllText(dataFile));
            _listener.Prefixes.Add(url);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        /// <summary>
        /// Usage: Stubs.exe URL DATA_FILE
        /// </summary>
        public static void Main(string[] args)
        {
            using (new UserServicesServer(args[0], args[1]))
            {
                Console.WriteLine($"User services stand-in listening at {args[0]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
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

                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                int status;
                object result;
                lock (_data)
                {
                    status = Answer(context.Request, body, out result);
                }

                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Answer(HttpListenerRequest request, string body, out object result)
        {
            result = null;
            var key = _data.ApiKeys.FirstOrDefault(k => k.Key == request.Headers[UserServicesClient.ApiKeyHeader]);
            if (key == null)
            {
                return 401;
            }

            var org = _data.Orgs.First(o => o.Id == key.OrgId);
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/auth")
            {
                result = new AuthResult
                {
                    Status = AuthStatus.ApiKeyValid,
                    Org = new AuthEntity { Id = key.OrgId },
                    User = new AuthEntity { Id = key.UserId },
                    Policies = key.Policies
                };
            }
            else if (request.HttpMethod == "GET" && path == "/org")
            {
                result = org;
            }
            else if (request.HttpMethod == "POST" && path == "/session-keys")
            {
                var sessionRequest = JsonConvert.DeserializeObject<CreateSessionKeyRequest>(body);
                var sessionKey = new ApiKey { Key = Guid.NewGuid().ToString("N"), OrgId = sessionRequest.OrgId, UserId = key.UserId, Policies = sessionRequest.Policies };
                _data.ApiKeys.Add(sessionKey);
                result = new SessionKey { Secret = sessionKey.Key };
            }
            else if (request.HttpMethod == "PUT" && path.StartsWith(WorkspacesPath))
            {
                var id = Uri.UnescapeDataString(path.Substring(WorkspacesPath.Length));
                var index = org.Workspaces.FindIndex(w => w.Id == id);
                if (index < 0)
                {
                    return 404;
                }

                if (!PolicyEvaluator.IsAllowed(new ResourceId(id), "workspace:Update", key.Policies))
                {
                    return 403;
                }

                var workspace = JsonConvert.DeserializeObject<WorkspaceDefinition>(body);
                org.Workspaces[index] = new WorkspaceDefinition(id, workspace.Name, workspace.Enabled, workspace.Default);
                Console.WriteLine($"User services stand-in: workspace {id} of org {org.Id} updated by {key.UserId}: enabled {workspace.Enabled}");
            }
            else
            {
                return 404;
            }

            return 200;
        }

        private class ApiKey
        {
            public string Key { get; set; }

            public string OrgId { get; set; }

            public string UserId { get; set; }

            public List<AuthPolicy> Policies { get; set; }
        }

        private class UserServicesData
        {
            public List<ApiKey> ApiKeys { get; set; }

            public List<OrgResponse> Orgs { get; set; }
        }
    }
}
