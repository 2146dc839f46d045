/*
 * Wraps another license client and times each of its three calls, logging the elapsed milliseconds
 * as a metric named ResponseTime- plus the operation name, then returning the inner result
 * unchanged.
 */
using NationalInstruments.LicenseService.Model;
using NationalInstruments.SystemLink.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    public class MetricLicenseClientDecorator : ILicenseClient
    {
        private readonly ILicenseClient _innerClient;
        private readonly ILogger _logger;

        public MetricLicenseClientDecorator(ILicenseClient innerClient, ILogger logger)
        {
            if (innerClient == null)
            {
                throw new ArgumentNullException(nameof(innerClient));
            }
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            _innerClient = innerClient;
            _logger = logger;
        }

        public IEnumerable<ComponentStatus> CheckOut(string orgId, IEnumerable<ComponentStatusRequest> requests, DemoStart demoStartMode)
        {
            // requests is handed through as is, so any enumeration of it happens inside the inner
            // client, within the timed span.
            return Measure("nilm-checkout", () => _innerClient.CheckOut(orgId, requests, demoStartMode));
        }

        public CheckOutUserLicensesResult CheckOutUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
        {
            return Measure("nilm-checkout-user-licenses", () => _innerClient.CheckOutUserLicenses(orgId, requests, users));
        }

        public void CheckInUserLicenses(string orgId, IEnumerable<ComponentStatusRequest> requests, IEnumerable<string> users)
        {
            Measure("nilm-checkin-user-licenses", () => _innerClient.CheckInUserLicenses(orgId, requests, users));
        }

        private void Measure(string name, Action func)
        {
            // Adapts a void call to the generic overload by returning null, so both paths share
            // one timing routine.
            Measure<object>(name, () =>
            {
                func();
                return null;
            });
        }

        private T Measure<T>(string name, Func<T> func)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // If the inner call throws, the exception propagates before Stop and LogMetric run, so
            // failed calls record no response time.
            T result = func();

            stopwatch.Stop();

            // For CheckOut the metric name comes out as ResponseTime-nilm-checkout.
            _logger.LogMetric("ResponseTime-" + name, stopwatch.ElapsedMilliseconds);

            return result;
        }
    }
}
