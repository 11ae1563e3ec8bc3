/*
 * Models one RAID controller whose descriptive values are fixed at construction and never changed
 * afterwards. Everything it contains is fetched on demand through the storage objects provider
 * handed to the base class: enclosures directly, and storage volumes by walking each enclosure in
 * turn. The summary method gathers one summary per enclosure, which in turn holds one entry per
 * drive slot. When the controller reports a Critical state, the summary may replace that state
 * with one taken from the drive slots.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
	public sealed class Controller : StorageObjectBase, IController
	{
		#region Constructors

		public Controller(IStorageObjectsProvider storageObjectsProvider, string id, string name, string index,
			HealthState healthState, bool isInternal, string firmwareVersion, string driverVersion, int connectorsCount,
			ulong cacheSize, bool hasEnclosures)
			: base(storageObjectsProvider, id, name)
		{
			Index = index;
			HealthState = healthState;
			IsInternal = isInternal;
			FirmwareVersion = firmwareVersion;
			DriverVersion = driverVersion;
			ConnectorsCount = connectorsCount;
			CacheSize = cacheSize;
			HasEnclosures = hasEnclosures;
		}

		#endregion

		#region Properties

		public string Index { get; private set; }
		public HealthState HealthState { get; private set; }
		public bool IsInternal { get; private set; }
		public string FirmwareVersion { get; private set; }
		public string DriverVersion { get; private set; }
		public int ConnectorsCount { get; private set; }
		public ulong CacheSize { get; private set; }
		public bool HasEnclosures { get; private set; }

		#endregion

		#region Public methods

		/// <summary>
		/// Nothing is cached, so each call asks the provider again and may return different
		/// enclosures as hardware changes.
		/// </summary>
		public IEnumerable<IEnclosure> GetEnclosures()
		{
			return StorageObjectsProvider.GetEnclosures(this);
		}

		public IEnclosure GetEnclosure(string enclosureId)
		{
			return StorageObjectsProvider.GetEnclosure(this, enclosureId);
		}

		public IEnumerable<IStorageVolume> GetStorageVolumes()
		{
			// SelectMany is deferred, so each enclosure's volumes are requested only as
			// enumeration reaches that enclosure.
			return GetEnclosures().SelectMany(e => e.GetStorageVolumes());
		}

		public RaidControllerSummary GetControllerSummary()
		{
			var summary = new RaidControllerSummary
			{
				CacheSize = CacheSize,
				ConnectorsCount = ConnectorsCount,
				DriverVersion = DriverVersion,
				FirmwareVersion = FirmwareVersion,
				Id = Id,
				IsInternal = IsInternal,
				Name = Name,
				State = HealthState
			};

			// One enclosure summary is added per enclosure, in the order the provider returns
			// them.
			foreach (IEnclosure enclosure in GetEnclosures())
			{
				summary.EnclosuresSummary.Add(enclosure.GetEnclosureSummary());
			}

			// A Critical controller state is replaced by the largest drive-slot state, using the
			// HealthState enum's descending order. The result can be higher or lower than
			// Critical, depending on where the drive states fall in that order.
			if (summary.State == HealthState.Critical && summary.EnclosuresSummary.Any())
			{
				var states = from d in summary.EnclosuresSummary.SelectMany(e => e.DriveSlotsSummary)
					orderby d.State descending
					select d.State;

				// Enclosures that have no drive slots leave the state as Critical.
				if (states.Any())
				{
					summary.State = states.First();
				}
			}

			return summary;
		}

		public ControllerStorageSettings GetControllerStorageSettings(RaidType raidType)
		{
			// A RaidException becomes a null result, so callers must check for null; any other
			// exception still propagates.
			try
			{
				return StorageObjectsProvider.GetControllerStorageSettings(this, raidType);
			}
			catch (RaidException)
			{
				return null;
			}
		}

		#endregion
	}
}
