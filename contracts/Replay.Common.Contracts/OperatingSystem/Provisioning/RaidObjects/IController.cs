/*
 * Contract for a RAID controller as a storage object. It reports identity, health and hardware
 * details, lists its enclosures and volumes, and builds summaries and storage settings for a
 * chosen RAID level.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// A RAID controller and the enclosures it drives.
    /// </summary>
    public interface IController : IStorageObject
    {
        string Index { get; }

        HealthState HealthState { get; }

        bool IsInternal { get; }

        string FirmwareVersion { get; }

        string DriverVersion { get; }

        int ConnectorsCount { get; }

        ulong CacheSize { get; }

        /// <summary>
        /// Lets a caller test for enclosures without calling GetEnclosures.
        /// </summary>
        bool HasEnclosures { get; }

        IEnumerable<IEnclosure> GetEnclosures();

        IEnclosure GetEnclosure(string enclosureId);

        IEnumerable<IStorageVolume> GetStorageVolumes();

        RaidControllerSummary GetControllerSummary();

        /// <summary>
        /// The result depends on the RAID level passed in, so a caller asks once per level.
        /// </summary>
        ControllerStorageSettings GetControllerStorageSettings(RaidType raidType);
    }
}
