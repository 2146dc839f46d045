// Stand-in for the licence manager (NationalInstruments.LicenseManagement), which is not served
// here. Like a licence server that can't be reached, it refuses every request: each status is
// Failure, with no expiry and not from a server. Nothing makes it grant a licence.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NationalInstruments.LicenseManagement
{
    public enum CheckoutStatus
    {
        Success,
        SuccessConcurrentLimitReached,
        Expired,
        Failure
    }

    public enum DemoStartMode
    {
        Automatic,
        Manual,
        SwitchToEvaluation
    }

    public class Version
    {
        public Version(string version)
        {
        }
    }

    public class CheckoutRequest
    {
        public CheckoutRequest(string name, Version version, string clientId = null)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    public class CheckoutResults
    {
        public CheckoutStatus GetStatus(CheckoutRequest request) => CheckoutStatus.Failure;

        public DateTime? WhenDoesSuccessExpire(CheckoutRequest request) => null;

        public bool IsCheckoutFromServer(CheckoutRequest request) => false;
    }

    public class Client
    {
        public Client(CultureInfo culture)
        {
        }

        public void ReloadLicenseInformation()
        {
        }

        public CheckoutResults Checkout(IEnumerable<CheckoutRequest> requests, DemoStartMode demoStartMode) => new CheckoutResults();

        public CheckoutResults CheckoutUsingServerProduct(IEnumerable<CheckoutRequest> requests) => new CheckoutResults();

        public void CheckinUsingServerProduct(IEnumerable<CheckoutRequest> requests)
        {
        }
    }
}
