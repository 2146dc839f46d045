/*
 * Plain immutable values for licence results: a ComponentStatus records one component's name,
 * version, status, remaining licensed days and whether its licence came from the network, a
 * UserComponentStatus pairs one with a user name, and two enums list the licence statuses and the
 * ways a demo may start.
 */
using System.Runtime.Serialization;

namespace NationalInstruments.LicenseService.Model
{
    public class ComponentStatus
    {
        public ComponentStatus(string name, string version, LicenseStatus status, int remainingLicensedDays, bool isCheckedOutFromNetwork)
        {
            Name = name;
            Version = version;
            Status = status;
            RemainingLicensedDays = remainingLicensedDays;
            IsCheckedOutFromNetwork = isCheckedOutFromNetwork;
        }

        public string Name { get; }

        public string Version { get; }

        public LicenseStatus Status { get; }

        public int RemainingLicensedDays { get; }

        public bool IsCheckedOutFromNetwork { get; }
    }

    public class UserComponentStatus
    {
        public UserComponentStatus(string user, ComponentStatus status)
        {
            User = user;
            Status = status;
        }

        public string User { get; }

        public ComponentStatus Status { get; }
    }

    /// <summary>
    /// Written in camel case, like the rest of the API's names.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// A serializer that honours EnumMember, such as Newtonsoft's StringEnumConverter, writes
        /// these Values instead of the member names, so a member can be renamed without changing
        /// the API, but editing a Value changes what clients receive.
        /// </summary>
        [EnumMember(Value = "valid")] Valid,
        [EnumMember(Value = "successConcurrentLimitReached")] SuccessConcurrentLimitReached,
        [EnumMember(Value = "expired")] Expired,
        [EnumMember(Value = "notFound")] NotFound,
        [EnumMember(Value = "notAvailable")] NotAvailable
    }

    public enum DemoStart
    {
        NoDemoStart,
        DemoStartAny,
        DemoStartExact
    }
}
