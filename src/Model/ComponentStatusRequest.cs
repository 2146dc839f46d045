using System;

namespace NationalInstruments.LicenseService.Model
{
    /// <summary>
    /// A component asked about by name and version. Equal by name and version, as it keys the
    /// components cache and the facade's results.
    /// </summary>
    public class ComponentStatusRequest : IEquatable<ComponentStatusRequest>
    {
        public ComponentStatusRequest(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }

        public bool Equals(ComponentStatusRequest other)
        {
            return other != null && Name == other.Name && Version == other.Version;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ComponentStatusRequest);
        }

        public override int GetHashCode()
        {
            return ((Name?.GetHashCode() ?? 0) * 397) ^ (Version?.GetHashCode() ?? 0);
        }
    }
}
