// Stand-in for the client of the user services (NationalInstruments.SystemLink.Auth), which is not
// served here: makes the service's four calls over HTTP to the user services URL, sending the API
// key in the X-NI-API-KEY header. UserServicesServer answers them.
using NationalInstruments.SystemLink.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Auth
{
    public enum AuthStatus
    {
        ApiKeyValid,
        ApiKeyInvalid
    }

    public class AuthEntity
    {
        public string Id { get; set; }
    }

    public class AuthResult
    {
        public AuthStatus Status { get; set; }

        public AuthEntity Org { get; set; }

        public AuthEntity User { get; set; }

        public List<AuthPolicy> Policies { get; set; }
    }

    public class AuthPolicy
    {
        public AuthPolicy(IEnumerable<AuthStatement> statements)
        {
            Statements = statements.ToList();
        }

        public List<AuthStatement> Statements { get; }
    }

    public class AuthStatement
    {
        public AuthStatement(IEnumerable<string> actions, IEnumerable<string> resources, string workspace)
        {
            Actions = actions.ToList();
            Resources = resources.ToList();
            Workspace = workspace;
        }

        public List<string> Actions { get; }

        public List<string> Resources { get; }

        public string Workspace { get; }
    }

    public class ResourceId
    {
        public ResourceId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// "*" in a statement's actions or workspace stands for any.
    /// </summary>
    public static class PolicyEvaluator
    {
        public static bool HasAction(string action, IEnumerable<AuthPolicy> policies)
        {
            return policies.SelectMany(p => p.Statements).Any(s => Matches(s.Actions, action));
        }

        /// <summary>
        /// The action must be in a statement that covers the workspace that resourceId names.
        /// </summary>
        public static bool IsAllowed(ResourceId resourceId, string action, IEnumerable<AuthPolicy> policies)
        {
            return policies.SelectMany(p => p.Statements)
                .Any(s => Matches(s.Actions, action) && Matches(new[] { s.Workspace }, resourceId.Id));
        }

        private static bool Matches(IEnumerable<string> patterns, string value)
        {
            return patterns.Any(p => p == "*" || p == value);
        }
    }

    public class WorkspaceDefinition
    {
        public WorkspaceDefinition(string id, string name, bool enabled, bool @default)
        {
            Id = id;
            Name = name;
            Enabled = enabled;
            Default = @default;
        }

        public string Id { get; }

        public string Name { get; }

        public bool Enabled { get; }

        public bool Default { get; }
    }

    public class OrgResponse
    {
        public string Id { get; set; }

        public List<WorkspaceDefinition> Workspaces { get; set; }
    }

    public class CreateSessionKeyRequest
    {
        public string OrgId { get; set; }

        public bool Caching { get; set; }

        public TimeSpan Duration { get; set; }

        public List<AuthPolicy> Policies { get; set; }

        public class Builder
        {
            private readonly CreateSessionKeyRequest _request = new CreateSessionKeyRequest();

            public Builder WithOrgId(string orgId)
            {
                _request.OrgId = orgId;
                return this;
            }

            public Builder WithCaching(bool caching)
            {
                _request.Caching = caching;
                return this;
            }

            public Builder WithDuration(TimeSpan duration)
            {
                _request.Duration = duration;
                return this;
            }

            public Builder WithPolicies(IEnumerable<AuthPolicy> policies)
            {
                _request.Policies = policies.ToList();
                return this;
            }

            public CreateSessionKeyRequest Build()
            {
                return _request;
            }
        }
    }

    public class SessionKey
    {
        public string Secret { get; set; }
    }

    public interface IUserServicesClient
    {
        Task<AuthResult> AuthAsync(string apiKey);

        Task<OrgResponse> GetSystemLinkOrgAsync(string apiKey);

        Task PutWorkspaceAsync(string apiKey, WorkspaceDefinition workspace);

        Task<SessionKey> CreateSessionKeyAsync(string apiKey, CreateSessionKeyRequest request);
    }

    public class UserServicesClient : IUserServicesClient
    {
        public const string ApiKeyHeader = "X-NI-API-KEY";

        private readonly Uri _baseUri;
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;

        public UserServicesClient(Uri baseUri, HttpClient httpClient, ILogger logger)
        {
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A key that the user services refuse gives ApiKeyInvalid rather than an exception.
        /// </summary>
        public async Task<AuthResult> AuthAsync(string apiKey)
        {
            using (var response = await SendAsync(HttpMethod.Get, "auth", apiKey, null).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new AuthResult { Status = AuthStatus.ApiKeyInvalid };
                }

                return await ReadAsync<AuthResult>(response).ConfigureAwait(false);
            }
        }

        public async Task<OrgResponse> GetSystemLinkOrgAsync(string apiKey)
        {
            using (var response = await SendAsync(HttpMethod.Get, "org", apiKey, null).ConfigureAwait(false))
            {
                return await ReadAsync<OrgResponse>(response).ConfigureAwait(false);
            }
        }

        public async Task PutWorkspaceAsync(string apiKey, WorkspaceDefinition workspace)
        {
            using (var response = await SendAsync(HttpMethod.Put, "workspaces/" + Uri.EscapeDataString(workspace.Id), apiKey, workspace).ConfigureAwait(false))
            {
                await ReadAsync<object>(response).ConfigureAwait(false);
            }
        }

        public async Task<SessionKey> CreateSessionKeyAsync(string apiKey, CreateSessionKeyRequest request)
        {
            using (var response = await SendAsync(HttpMethod.Post, "session-keys", apiKey, request).ConfigureAwait(false))
            {
                return await ReadAsync<SessionKey>(response).ConfigureAwait(false);
            }
        }

        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string apiKey, object body)
        {
            var request = new HttpRequestMessage(method, new Uri(_baseUri.ToString().TrimEnd('/') + "/" + path));
            request.Headers.TryAddWithoutValidation(ApiKeyHeader, apiKey);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            return _httpClient.SendAsync(request);
        }

        private async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"User services answered {(int)response.StatusCode} to {response.RequestMessage.Method} {response.RequestMessage.RequestUri}: {body}");
                throw new HttpRequestException($"User services answered {(int)response.StatusCode}");
            }

            return JsonConvert.DeserializeObject<T>(body);
        }
    }
}
