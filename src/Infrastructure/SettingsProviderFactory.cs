/*
 * Returns a new environment-variable-backed settings provider on each call.
 */
namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public static class SettingsProviderFactory
    {
        public static ISettingsProvider Create()
        {
            return new EnvironmentVariablesSettingsProvider();
        }
    }
}
