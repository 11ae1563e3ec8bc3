/*
 * Builds a fake RAID topology from the library's real Controller, Enclosure, PhysicalDisk,
 * StoragePool and StorageVolume objects. All of them are wired to a Moq IStorageObjectsProvider.
 * The list setups read the lists held here at call time, so disks, pools and volumes that a test
 * adds or removes later show up on the next provider call. Lookups of the controller and enclosure
 * by id return the fixed objects. Tests create a pool before putting disks or volumes into it, and
 * may replace provider setups to reshape the topology.
 */
using System.Collections.Generic;
using System.Linq;
using Moq;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    /// <summary>
    /// One RAID controller "c0" with enclosure "32", built from the library's RAID objects over a
    /// Moq provider that answers from the lists here (as the LSI provider would from WMI).
    /// </summary>
    internal sealed class RaidFakes
    {
        /// <summary>
        /// One tebibyte (2^40 = 1099511627776 bytes), used for capacities and free space.
        /// </summary>
        public const ulong TB = 1UL << 40;
        public readonly Mock<IStorageObjectsProvider> Provider = new Mock<IStorageObjectsProvider>();
        public readonly Controller Controller;
        public readonly Enclosure Enclosure;
        /// <summary>
        /// Tests edit this list directly; GetDisks reads it on every call.
        /// </summary>
        public readonly List<IPhysicalDisk> Disks = new List<IPhysicalDisk>();
        public readonly List<IStoragePool> Pools = new List<IStoragePool>();
        /// <summary>
        /// One volume list per pool, keyed by the pool object. Pool creates the entry, so calling
        /// Volume or GetStorageVolumes for a pool not made by Pool throws KeyNotFoundException.
        /// </summary>
        public readonly Dictionary<IStoragePool, List<IStorageVolume>> Volumes = new Dictionary<IStoragePool, List<IStorageVolume>>();

        public RaidFakes(bool isInternal = true, HealthState state = HealthState.Ok)
        {
            // The health state and the internal flag come from the constructor arguments, so a
            // test can build an unhealthy or external controller.
            Controller = new Controller(Provider.Object, "c0", "PERC", "0", state, isInternal, "fw", "drv", 8, 1UL << 30, true);
            Enclosure = new Enclosure(Provider.Object, Controller, "32", "Backplane", "ST1", 8 * TB, "1.0", -1, "Internal", "c0_32");
            Provider.Setup(p => p.GetControllers()).Returns(() => new[] { Controller });
            Provider.Setup(p => p.GetController("c0")).Returns(Controller);
            Provider.Setup(p => p.GetEnclosures(Controller)).Returns(() => new[] { Enclosure });
            Provider.Setup(p => p.GetEnclosure(Controller, "32")).Returns(Enclosure);
            // ToList gives each call a snapshot, so later changes to Disks do not alter a list
            // that was already returned.
            Provider.Setup(p => p.GetDisks(Enclosure)).Returns(() => Disks.ToList());
            Provider.Setup(p => p.GetStoragePools(Enclosure)).Returns(() => Pools.ToList());
            // Unlike disks and pools, this returns the live volume list rather than a copy.
            Provider.Setup(p => p.GetStorageVolumes(It.IsAny<IStoragePool>())).Returns((IStoragePool sp) => Volumes[sp]);
            // RAID1 needs 2 disks, RAID5 3 (1 for parity), RAID6/10 4 (2), RAID50/60 6 and 8.
            var settings = new Dictionary<RaidType, ushort[]>
            {
                { RaidType.RAID0, new ushort[] { 1, 0 } }, { RaidType.RAID1, new ushort[] { 2, 1 } }, { RaidType.RAID5, new ushort[] { 3, 1 } },
                { RaidType.RAID6, new ushort[] { 4, 2 } }, { RaidType.RAID10, new ushort[] { 4, 2 } }, { RaidType.RAID50, new ushort[] { 6, 2 } },
                { RaidType.RAID60, new ushort[] { 8, 4 } },
            };
            // Maps each listed RAID type to its minimum extent stripe length and redundancy disk
            // count; for example, RAID5 gives 3 and 1. Any unlisted type makes the call throw
            // RaidException.
            Provider.Setup(p => p.GetControllerStorageSettings(Controller, It.IsAny<RaidType>())).Returns((IController c, RaidType t) =>
                settings.TryGetValue(t, out ushort[] s) ? new ControllerStorageSettings { ExtentStripeLengthMin = s[0], RedundancyDiskCount = s[1], RaidType = t } : throw new RaidException("no " + t));
        }

        /// <summary>
        /// Adds a disk in the given slot to Disks and returns it. Its id, name, serial and tag are
        /// built from the slot, so slot 1 gives d1, Disk 1, SN1 and tag1. The flag computed from
        /// pool and removed is true only for a disk with no pool that is not removed.
        /// </summary>
        public PhysicalDisk Disk(int slot, IStoragePool pool = null, DiskDriveStatus status = DiskDriveStatus.Good, ulong capacity = 2 * TB,
            HealthState state = HealthState.Ok, bool removed = false)
        {
            var disk = new PhysicalDisk(Provider.Object, Enclosure, pool, "d" + slot, "Disk " + slot, "parent", status, capacity, "SAS", "SEAGATE",
                "ST2000", "SN" + slot, "FW1", false, pool == null && !removed, false, state, slot, "tag" + slot, removed);
            Disks.Add(disk);
            return disk;
        }

        public StoragePool Pool(string id, RaidType raidType, ulong freeSpace)
        {
            // The id is also passed as the pool's name and as its last argument.
            var pool = new StoragePool(Provider.Object, Enclosure, id, id, freeSpace, raidType, id);
            Pools.Add(pool);
            Volumes[pool] = new List<IStorageVolume>();
            return pool;
        }

        public StorageVolume Volume(StoragePool pool, string name, uint diskNumber, string deviceId)
        {
            // Each volume is 1 TB, takes its pool's RAID type, and gets the id sv followed by its
            // disk number.
            var volume = new StorageVolume(Provider.Object, pool, "sv" + diskNumber, name, diskNumber, pool.RaidType, TB, HealthState.Ok, deviceId);
            Volumes[pool].Add(volume);
            return volume;
        }
    }
}
