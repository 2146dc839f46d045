/*
 * Reads service settings from process environment variables on each property access, with a fixed
 * default when a variable is unset. Nothing is cached, so a changed variable is seen on the next
 * read.
 */
using NationalInstruments.SystemLink.Logging;
using System;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public class EnvironmentVariablesSettingsProvider : ISettingsProvider
    {
        public SystemLinkEnvironment Environment
        {
            get
            {
                var environment = System.Environment.GetEnvironmentVariable("SYSTEMLINK_ENV") ?? "prod";
                // Case-insensitive, so "fake" and "Fake" both select Fake; any other value,
                // including the "prod" default, yields Prod.
                if (environment.ToUpperInvariant() == "FAKE")
                {
                    return SystemLinkEnvironment.Fake;
                }

                return SystemLinkEnvironment.Prod;
            }
        }
        public Uri UserServicesUri => new Uri(System.Environment.GetEnvironmentVariable("SKYLINE_USER_SERVICES_URL") ?? "https://api-dev.userservices.example");
        /// <summary>
        /// A set but non-numeric value makes int.Parse throw instead of falling back to 12800.
        /// </summary>
        public int Port => int.Parse(System.Environment.GetEnvironmentVariable("SYSTEMLINK_PORT") ?? "12800");
        public string WhitelistedApiKey => System.Environment.GetEnvironmentVariable("SKYLINE_LICENSE_WHITELISTEDAPIKEY") ?? String.Empty;
        public bool UseNonConcurrentLicense
        {
            get
            {
                // TryParse leaves result false when the variable is unset or not a boolean word,
                // so the setting defaults to false.
                bool.TryParse(System.Environment.GetEnvironmentVariable("SKYLINE_LICENSE_USENONCONCURRENTLICENSE"), out bool result);

                return result;
            }
        }
        public LogLevel LogLevel
        {
            get
            {
                var logLevelStr = System.Environment.GetEnvironmentVariable("SKYLINE_LICENSE_LOG_LEVEL") ?? "info";

                // Case-insensitive enum parse; an unknown level name throws instead of falling
                // back to info.
                var logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), logLevelStr, true);

                return logLevel;
            }
        }
    }
}
