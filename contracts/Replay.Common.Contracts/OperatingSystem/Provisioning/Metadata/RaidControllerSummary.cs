/*
 * Holds one RAID controller's identity, health, versions, connector count and cache size, with the
 * enclosures behind it.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// A RAID controller and its enclosures, as read at one moment.
    /// </summary>
    public class RaidControllerSummary
    {
        public RaidControllerSummary()
        {
            // Created once here; the get-only EnclosuresSummary is filled by adding to it and is
            // never null.
            EnclosuresSummary = new Collection<EnclosureSummary>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsInternal { get; set; }
        public HealthState State { get; set; }
        public string FirmwareVersion { get; set; }
        public string DriverVersion { get; set; }
        public int ConnectorsCount { get; set; }
        public ulong CacheSize { get; set; }
        public Collection<EnclosureSummary> EnclosuresSummary { get; }
    }
}
