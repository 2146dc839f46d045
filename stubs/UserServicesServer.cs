// Stand-in for the user services server, a sign-in service that is not rebuilt here. It listens on
// a localhost URL and answers UserServicesClient's four calls from a JSON data file: API keys with
// their org, user and policies, and each org's workspaces. Unknown keys are refused with 401.
// Changes are kept in memory and logged, never written back to the file.
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace NationalInstruments.SystemLink.Auth.Server
{
    public sealed class UserServicesServer : IDisposable
    {
        private const string WorkspacesPath = "/workspaces/";

        private readonly IDisposable _server;
        private readonly UserServicesData _data;

        /// <param name="url">Where to listen, such as http://localhost:12801/</param>
        public UserServicesServer(string url, string dataFile)
        {
            _data = JsonConvert.DeserializeObject<UserServicesData>(File.ReadAllText(dataFile));
            _server = new HttpListenerServer(url, new ResponseHandler(Answer));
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
            _server.Dispose();
        }

        private HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var body = request.Content.ReadAsStringAsync().Result;
            object result;
            HttpStatusCode status;
            lock (_data)
            {
                status = Answer(request, body, out result);
            }

            return new HttpResponseMessage(status) { Content = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json") };
        }

        private HttpStatusCode Answer(HttpRequestMessage request, string body, out object result)
        {
            result = null;
            request.Headers.TryGetValues(UserServicesClient.ApiKeyHeader, out var apiKeys);
            var key = _data.ApiKeys.FirstOrDefault(k => k.Key == apiKeys?.First());
            if (key == null)
            {
                return HttpStatusCode.Unauthorized;
            }

            var org = _data.Orgs.First(o => o.Id == key.Org.Id);
            var path = request.RequestUri.AbsolutePath;
            if (request.Method == HttpMethod.Get && path == "/auth")
            {
                result = key;
            }
            else if (request.Method == HttpMethod.Get && path == "/org")
            {
                result = org;
            }
            else if (request.Method == HttpMethod.Post && path == "/session-keys")
            {
                var sessionRequest = JsonConvert.DeserializeObject<CreateSessionKeyRequest>(body);
                var sessionKey = new ApiKey { Key = Guid.NewGuid().ToString("N"), Org = new AuthEntity { Id = sessionRequest.OrgId }, User = key.User, Policies = sessionRequest.Policies };
                _data.ApiKeys.Add(sessionKey);
                result = new SessionKey { Secret = sessionKey.Key };
            }
            else if (request.Method == HttpMethod.Put && path.StartsWith(WorkspacesPath))
            {
                var id = Uri.UnescapeDataString(path.Substring(WorkspacesPath.Length));
                var index = org.Workspaces.FindIndex(w => w.Id == id);
                if (index < 0)
                {
                    return HttpStatusCode.NotFound;
                }

                if (!PolicyEvaluator.IsAllowed(new ResourceId(id), "workspace:Update", key.Policies))
                {
                    return HttpStatusCode.Forbidden;
                }

                var workspace = JsonConvert.DeserializeObject<WorkspaceDefinition>(body);
                org.Workspaces[index] = new WorkspaceDefinition(id, workspace.Name, workspace.Enabled, workspace.Default);
                Console.WriteLine($"User services stand-in: workspace {id} of org {org.Id} updated by {key.User.Id}: enabled {workspace.Enabled}");
            }
            else
            {
                return HttpStatusCode.NotFound;
            }

            return HttpStatusCode.OK;
        }

        /// <summary>
        /// A key with what the user services answer for it; Status is ApiKeyValid.
        /// </summary>
        private class ApiKey : AuthResult
        {
            public string Key { get; set; }
        }

        private class UserServicesData
        {
            public List<ApiKey> ApiKeys { get; set; }

            public List<OrgResponse> Orgs { get; set; }
        }
    }
}
