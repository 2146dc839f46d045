/*
 * Declares the service settings: environment, port, user services address, WhitelistedApiKey, the
 * non-concurrent license switch and log level, plus the Fake and Prod environment kinds.
 */
using System;
using NationalInstruments.SystemLink.Logging;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public interface ISettingsProvider
    {
        SystemLinkEnvironment Environment { get; }
        int Port { get; }
        Uri UserServicesUri { get; }
        string WhitelistedApiKey { get; }
        bool UseNonConcurrentLicense { get; }
        LogLevel LogLevel { get; }
    }

    public enum SystemLinkEnvironment
    {
        Fake = 0,
        Prod = 1
    }
}
