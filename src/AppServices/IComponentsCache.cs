/*
 * Declares a store that holds one component status per request, filled through Set and read back
 * through Get.
 */
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public interface IComponentsCache
    {
        ComponentStatus Get(ComponentStatusRequest request);

        void Set(ComponentStatusRequest request, ComponentStatus componentStatus);
    }
}
