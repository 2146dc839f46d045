/*
 * Serves license queries for an organization through a license client, with a status cache in
 * front of status and evaluation lookups. Status and evaluation calls both go through CheckOut,
 * which looks each request up in the cache, sends the distinct misses to the client in one batch,
 * caches what comes back, logs hit and miss metrics and returns one status per request in input
 * order. User-license checkout and check-in only log counts and pass straight to the client
 * without touching the cache.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public class LicenseFacade : ILicenseFacade
    {
        private readonly ILicenseClient _licenseClient;
        private readonly ILogger _logger;
        private readonly IComponentsCache _componentsCache;

        public LicenseFacade(ILicenseClient licenseClient, ILogger logger, IComponentsCache componentsCache)
        {
            _licenseClient = licenseClient ?? throw new ArgumentNullException(nameof(licenseClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _componentsCache = componentsCache ?? throw new ArgumentNullException(nameof(componentsCache));
        }

        public void CheckInUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
        {
            _logger.LogInfo($"Checking in {requests.Count()} licenses for {users.Count()} users");
            _licenseClient.CheckInUserLicenses(orgId, requests, users);
        }

        public CheckOutUserLicensesResult CheckOutUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
        {
            _logger.LogInfo($"Checking out {requests.Count()} licenses for {users.Count()} users");
            return _licenseClient.CheckOutUserLicenses(orgId, requests, users);
        }

        public IEnumerable<ComponentStatus> StartEvaluation(string orgId, IEnumerable<ComponentStatusRequest> requests, bool requireExactVersion)
        {
            var demoMode = (requireExactVersion == true) ? DemoStart.DemoStartExact : DemoStart.DemoStartAny;
            return CheckOut(orgId, requests, demoMode);
        }

        public IEnumerable<ComponentStatus> GetComponentsStatuses(string orgId, IEnumerable<ComponentStatusRequest> requests)
        {
            // NoDemoStart makes every cached status usable, including NotFound, per
            // IsCompatibleDemoMode.
            var demoMode = DemoStart.NoDemoStart;
            return CheckOut(orgId, requests, demoMode);
        }

		private IEnumerable<ComponentStatus> CheckOut(string orgId, IEnumerable<ComponentStatusRequest> requests, DemoStart demoStartMode)
        {
            // ToList fixes one cache lookup per request, so later steps see the same snapshot even
            // if the cache changes meanwhile.
            var results = requests.Select(r => new { Request = r, Status = GetStatusFromCache(r, demoStartMode) })
				.ToList();

			// Distinct keeps a request listed twice from being checked out twice and from making
			// ToDictionary in CheckOutUncached throw on a duplicate key.
			List<ComponentStatusRequest> requestsNotInCache = results
				.Where(result => result.Status == null)
				.Select(result => result.Request)
				.Distinct()
				.ToList();

			Dictionary<ComponentStatusRequest, ComponentStatus> retrievedResults = new Dictionary<ComponentStatusRequest, ComponentStatus>();
			if (requestsNotInCache.Any())
			{
				_logger.LogInfo($"Checking out {requestsNotInCache.Count} components, demoStartMode: {demoStartMode}");
				retrievedResults = CheckOutUncached(orgId, requestsNotInCache, demoStartMode);

				foreach (var status in retrievedResults)
				{
					AddStatusToCache(status.Key, status.Value);
				}
			}

			// Misses count distinct requests while hits take the remainder, so with three requests
			// where two identical ones are uncached and one is cached, cacheMiss is 1 and cacheHit
			// is 2.
			int cacheMiss = requestsNotInCache.Count;
			int cacheHit = results.Count - cacheMiss;

			_logger.LogMetric("CacheMiss-licenseservice-checkout", cacheMiss);
			_logger.LogMetric("CacheHit-licenseservice-checkout", cacheHit);

			return results
				.Select(result => SelectStatusResult(result.Request, result.Status, retrievedResults))
				.ToList();
        }

		private ComponentStatus SelectStatusResult(ComponentStatusRequest request, ComponentStatus cachedStatus, IDictionary<ComponentStatusRequest, ComponentStatus> retrievedResults)
		{
			if(cachedStatus != null)
			{
				return cachedStatus;
			}

			if (retrievedResults.TryGetValue(request, out var result))
			{
				return result;
			}

			// Reached when the client returned fewer statuses than requests, since Zip stops at
			// the shorter sequence; the request then gets NotAvailable with -1 and false.
			return new ComponentStatus(request.Name, request.Version, LicenseStatus.NotAvailable, -1, false);
		}

		private Dictionary<ComponentStatusRequest, ComponentStatus> CheckOutUncached(string orgId, IEnumerable<ComponentStatusRequest> requests, DemoStart demoStartMode)
		{
			var componentStatuses = _licenseClient.CheckOut(orgId, requests, demoStartMode);

			// Statuses are paired with requests by position, so the client has to return them in
			// request order.
			return requests
				.Zip(componentStatuses, (r, s) => new { Request = r, Status = s })
				.ToDictionary(r => r.Request, r => r.Status);
		}

		private ComponentStatus GetStatusFromCache(ComponentStatusRequest request, DemoStart demoStartMode)
		{
			ComponentStatus cachedStatus = _componentsCache.Get(request);
			// A cached status is skipped, forcing a fresh checkout, when a demo start is requested
			// and the cached status is NotFound.
			if (cachedStatus == null || !IsCompatibleDemoMode(cachedStatus, demoStartMode))
			{
				return null;
			}

			return cachedStatus;
		}

		private bool IsCompatibleDemoMode(ComponentStatus status, DemoStart demoStartMode)
		{
			return demoStartMode == DemoStart.NoDemoStart
				|| status.Status != LicenseStatus.NotFound;
		}

		private void AddStatusToCache(ComponentStatusRequest request, ComponentStatus status)
		{
			_logger.LogInfo($"Caching {request.Name} {request.Version} with status: {status.Status}");
			_componentsCache.Set(request, status);
		}
	}
}
