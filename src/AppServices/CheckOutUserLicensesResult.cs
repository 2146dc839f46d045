/*
 * Holds a user-license checkout outcome as separate success and failure lists of per-user
 * component statuses.
 */
using NationalInstruments.LicenseService.Model;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
	public class CheckOutUserLicensesResult
	{
		public CheckOutUserLicensesResult(IEnumerable<UserComponentStatus> successes, IEnumerable<UserComponentStatus> failures)
		{
			if (successes == null)
			{
				throw new System.ArgumentNullException(nameof(successes));
			}

			if (failures == null)
			{
				throw new System.ArgumentNullException(nameof(failures));
			}

			// ToList enumerates each source once into a new list, so null inputs are rejected
			// first and lazy sources are not re-run.
			Successes = successes.ToList();
			Failures = failures.ToList();
		}

		public List<UserComponentStatus> Successes { get; }
		
		public List<UserComponentStatus> Failures { get; }
	}
}
