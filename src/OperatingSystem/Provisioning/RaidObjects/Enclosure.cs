/*
 * Models a disk enclosure attached to a controller, with descriptive values set once at
 * construction. Pools and disks come from the shared provider on each call. Volumes are found
 * through pools, and creating or deleting a volume is delegated to the provider. Deletion is
 * allowed only after checking that the volume belongs to this enclosure. The summary lists one
 * drive-slot entry per disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
	public class Enclosure : StorageObjectBase, IEnclosure
	{
		#region Constructors

		public Enclosure(IStorageObjectsProvider storageObjectsProvider, IController controller, string id, string name,
			string serviceTag, ulong capacity, string firmwareVersion, int positionInChain, string enclosureName,
			string chassisTag)
			: base(storageObjectsProvider, id, name)
		{
			Controller = controller;
			ServiceTag = serviceTag;
			Capacity = capacity;
			FirmwareVersion = firmwareVersion;
			PositionInChain = positionInChain;
			EnclosureName = enclosureName;
			ChassisTag = chassisTag;
		}

		#endregion

		#region Properties

		public IController Controller { get; private set; }
		public string ServiceTag { get; private set; }
		public ulong Capacity { get; private set; }
		public string FirmwareVersion { get; private set; }
		public int PositionInChain { get; private set; }
		public string EnclosureName { get; private set; }
		public string ChassisTag { get; private set; }

		#endregion

		#region Public methods
		public IEnumerable<IStoragePool> GetStoragePools()
		{
			return StorageObjectsProvider.GetStoragePools(this);
		}

		public IEnumerable<IStorageVolume> GetStorageVolumes()
		{
			// Volumes are gathered through the pools, so a volume that is not in a pool returned
			// here is not listed.
			return GetStoragePools().SelectMany(sp => sp.GetStorageVolumes());
		}

		public IStorageVolume CreateStorageVolume(string name, ulong capacity, RaidType raidType)
		{
			return StorageObjectsProvider.CreateStorageVolume(this, name, capacity, raidType);
		}

		public void DeleteStorageVolume(IStorageVolume storageVolume)
		{
			// Ownership is decided by comparing the Id of the volume's pool's enclosure with this
			// Id, ignoring case. When they differ, nothing is deleted and a localized
			// InvalidOperationException naming both the enclosure and the volume is thrown.
			if (String.Equals(Id, storageVolume.StoragePool.Enclosure.Id, StringComparison.OrdinalIgnoreCase))
			{
				StorageObjectsProvider.DeleteStorageVolume(storageVolume);
			}
			else
			{
				throw new InvalidOperationException(
					OperatingSystemServiceLocalization.Culture.Format(
						OperatingSystemServiceLocalization.EnclosureDoesNotContainStorageVolume,
						EnclosureName,
						storageVolume.Name));
			}
		}

		public IEnumerable<IPhysicalDisk> GetDisks()
		{
			return StorageObjectsProvider.GetDisks(this);
		}

		public IEnumerable<IPhysicalDisk> GetFreeDisks()
		{
			// A disk counts as free only if it is not removed, has no failures and reports itself
			// free; any one of these failing excludes it.
			return GetDisks().Where(d => !d.IsRemoved && !d.HasFailures && d.IsFree);
		}

		public EnclosureSummary GetEnclosureSummary()
		{
			// The summary takes its name from EnclosureName rather than the base Name, and reports
			// Capacity as the total raw capacity.
			var summary = new EnclosureSummary
			{
				ControllerId = Controller.Id,
				FirmwareVersion = FirmwareVersion,
				Id = Id,
				Name = EnclosureName,
				PositionInChain = PositionInChain,
				ServiceTag = ServiceTag,
				TotalRawCapacity = Capacity
			};

			// A fresh disk list is requested from the provider, and each disk adds its own slot
			// summary.
			foreach (IPhysicalDisk disk in GetDisks())
			{
				summary.DriveSlotsSummary.Add(disk.GetDiskSummary());
			}

			return summary;
		}
		#endregion
	}
}
