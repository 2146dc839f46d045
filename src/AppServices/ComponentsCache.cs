/*
 * Keeps component statuses per request in one process-wide concurrent dictionary, stamping each on
 * Set and returning it from Get only while its stamp is not expired.
 */
using NationalInstruments.LicenseService.Model;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
	public class ComponentsCache : IComponentsCache
	{
        private static readonly IDictionary<ComponentStatusRequest, TimeStampedComponentStatus> CachedComponents = new ConcurrentDictionary<ComponentStatusRequest, TimeStampedComponentStatus>();

		public ComponentStatus Get(ComponentStatusRequest request)
		{
			if(CachedComponents.TryGetValue(request, out var timestampedStatus))
			{
				if (!timestampedStatus.IsExpired())
				{
					return timestampedStatus.Status;
				}
			}

			return null;
		}

		public void Set(ComponentStatusRequest request, ComponentStatus componentStatus)
		{
			// Overwrites any earlier entry for the same request and refreshes its timestamp;
			// expired entries stay stored until replaced.
			CachedComponents[request] = new TimeStampedComponentStatus(componentStatus);
		}
	}
}
