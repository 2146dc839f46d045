/*
 * Pairs a component status with its creation time so that cached entries expire.
 */
using System;
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.AppServices
{
    internal class TimeStampedComponentStatus
    {
        private const int CacheIntervalSec = 5;

        private readonly DateTime _timestamp;

        internal TimeStampedComponentStatus(ComponentStatus status)
        {
            _timestamp = DateTime.Now;
            Status = status;
        }

        internal ComponentStatus Status { get; }

        internal bool IsExpired()
        {
            var diff = (DateTime.Now - _timestamp).TotalSeconds;
            // Expired after more than 5 seconds, or if the clock moved back before the timestamp;
            // exactly 5.0 seconds still counts as fresh.
            return diff > CacheIntervalSec || diff < 0;
        }
    }
}
