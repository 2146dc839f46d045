/*
 * Declares an asynchronous job that also exposes an integer BackoffMultiplier.
 */
using System.Threading.Tasks;

namespace NationalInstruments.LicenseService.WebApi.Services
{
    public interface IJob
    {
        int BackoffMultiplier { get; }

        Task RunAsync();
    }
}
