/*
 * Recurring job that checks whether the org behind the whitelisted API key holds the
 * SystemLink_SvrAdv license and, if not, archives its enabled non-default workspaces. When
 * unlicensed with such workspaces, it first tries to start an evaluation, then counts runs in a
 * backoff multiplier and archives only once that has reached the maximum. A licensed status resets
 * the multiplier. The multiplier lives on the instance across runs and is read by JobScheduler to
 * stretch its interval, so one instance must be reused for every run.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.LicenseService.WebApi.AppServices;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace NationalInstruments.LicenseService.WebApi.Services
{
    public class WorkspaceArchiver : IJob
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly IUserServicesClient _userServicesClient;
        private readonly ILicenseFacade _licenseFacade;
        private readonly ILogger _logger;
        private string _serverVersion;
        /// <summary>
        /// Example: from 1, four unlicensed runs raise it to 2, 3, 4 and 5, and the fifth such run
        /// archives. Runs skipped because no workspace needs archiving or an evaluation started
        /// leave it unchanged.
        /// </summary>
        private int _backoffMultiplier = BackoffMultiplierMin;

        public WorkspaceArchiver(ISettingsProvider settingsProvider, IUserServicesClient userServicesClient, ILicenseFacade licenseFacade, ILogger logger)
        {
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            _userServicesClient = userServicesClient ?? throw new ArgumentNullException(nameof(userServicesClient));
            _licenseFacade = licenseFacade ?? throw new ArgumentNullException(nameof(licenseFacade));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        private static string AdvancedLicenseComponentName => "SystemLink_SvrAdv";
        private static int BackoffMultiplierMin => 1;
        public static int BackoffMultiplierMax => 5;
        public int BackoffMultiplier => _backoffMultiplier;

        /// <returns>WnM component version to be used with Advanced License based on WnM version</returns>
        private string GetAdvancedLicenseComponentVersion()
        {
            if (_serverVersion == null)
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                _serverVersion = $"{version.Major}.0"; // Returning 0 instead of minor version intentionally
            }

            return _serverVersion;
        }

        public async Task RunAsync()
        {
            _logger.LogInfo($"Starting WorkspaceArchiver job");

            await RunInternalAsync().ConfigureAwait(false);

            _logger.LogInfo($"Ending WorkspaceArchiver job");
        }

        private async Task RunInternalAsync()
        {
            // The org id and workspace list from this one call are reused by every later step of
            // the run.
            var orgResponse = await _userServicesClient.GetSystemLinkOrgAsync(_settingsProvider.WhitelistedApiKey).ConfigureAwait(false);

            // Any status other than NotFound counts as licensed and takes the reset branch.
            if (GetLicenseStatus(orgResponse) == LicenseStatus.NotFound)
            {
                if (AnyWorkspaceNeedsArchiving(orgResponse.Workspaces) == false)
                {
                    _logger.LogInfo($"{AdvancedLicenseComponentName} component is not licensed, but no workspace needs archiving. Skipping");
                    return;
                }

                // Any status other than NotFound after starting an evaluation counts as success
                // and skips archiving for this run.
                if (TryStartEvaluationAndGetLicenseStatus(orgResponse) != LicenseStatus.NotFound)
                {
                    _logger.LogInfo($"Started evaluation for {AdvancedLicenseComponentName}. Skipping");
                    return;
                }

                // Once at the maximum the multiplier stays there, so each later unlicensed run
                // archives again until a licensed status resets it.
                if (BackoffMultiplier < BackoffMultiplierMax)
                {
                    _backoffMultiplier++;
                    _logger.LogInfo($"{AdvancedLicenseComponentName} component is not licensed and backoff multiplier max is not met - backoff multiplier {BackoffMultiplier} of {BackoffMultiplierMax}");
                    return;
                }

                _logger.LogInfo($"{AdvancedLicenseComponentName} component is not licensed, archiving workspaces");

                // A fresh session key, scoped to workspace updates, is created for each archiving
                // run.
                string sessionKey = await GetSessionKeyAsync(orgResponse).ConfigureAwait(false);
                await ArchiveWorkspacesAsync(orgResponse, sessionKey).ConfigureAwait(false);
            }
            else
            {
                _backoffMultiplier = BackoffMultiplierMin;
                _logger.LogInfo($"{AdvancedLicenseComponentName} component is licensed. Skipping and resetting backoff multiplier");
            }
        }

        private bool AnyWorkspaceNeedsArchiving(IEnumerable<WorkspaceDefinition> workspaces)
        {
            // Same filter as ArchiveWorkspacesAsync: enabled and not default.
            return workspaces.Any(workspace =>
            {
                return workspace.Default == false && workspace.Enabled == true;
            });
        }

        private async Task ArchiveWorkspacesAsync(OrgResponse orgResponse, string sessionKey)
        {
            foreach (var workspace in orgResponse.Workspaces)
            {
                if (workspace.Default == false && workspace.Enabled == true)
                {
                    _logger.LogInfo($"Archiving workspace {workspace.Id}");

                    // Sent back with its id, name and default flag and a false flag, turning off
                    // the enabled state that selected it.
                    var request = new WorkspaceDefinition(workspace.Id, workspace.Name, false, workspace.Default);
                    // Workspaces are updated one at a time; a failing put ends the loop, and the
                    // exception leaves RunAsync to the caller.
                    await _userServicesClient.PutWorkspaceAsync(sessionKey, request).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogInfo($"Workspace {workspace.Id} is default or already archived. Skipping");
                }
            }
        }

        private LicenseStatus GetLicenseStatus(OrgResponse orgResponse)
        {
            var statusRequest = new ComponentStatusRequest(AdvancedLicenseComponentName, GetAdvancedLicenseComponentVersion());
            var statusResult = _licenseFacade.GetComponentsStatuses(orgResponse.Id, new[] { statusRequest });

            // One component is requested, so the first result is its status; an empty result makes
            // First throw.
            return statusResult.First().Status;
        }

        private LicenseStatus TryStartEvaluationAndGetLicenseStatus(OrgResponse orgResponse)
        {
            var componentStatusRequest = new ComponentStatusRequest(AdvancedLicenseComponentName, GetAdvancedLicenseComponentVersion());

            // This call is expected to return the same information back with its license status updated
            var result = _licenseFacade.StartEvaluation(orgResponse.Id, new[] { componentStatusRequest }, requireExactVersion: false);

            return result.First().Status;
        }

        private async Task<string> GetSessionKeyAsync(OrgResponse orgResponse)
        {
            // The key expires after five minutes, is not cached, and carries only the
            // workspace-update policy.
            var request = new CreateSessionKeyRequest.Builder()
                 .WithOrgId(orgResponse.Id)
                 .WithCaching(false)
                 .WithDuration(TimeSpan.FromMinutes(5))
                 .WithPolicies(new AuthPolicy[]
                 {
                     GetPolicyForUpdatingWorkspaces()
                 })
                 .Build();

            var resultSession = await _userServicesClient.CreateSessionKeyAsync(_settingsProvider.WhitelistedApiKey, request).ConfigureAwait(false);

            return resultSession.Secret;
        }

        private AuthPolicy GetPolicyForUpdatingWorkspaces()
        {
            // Allows to update all workspaces
            var statement = new AuthStatement(
                new[] { "workspace:Update" },
                new[] { "*" },
                "*"
            );

            return new AuthPolicy(new[] { statement });
        }
    }
}
