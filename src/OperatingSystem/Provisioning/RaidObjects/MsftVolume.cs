/*
 * Holds a snapshot of a volume: its partition, sizes, drive type, identifier and label, taken when
 * the object is built. Formatting goes through the provider and then updates only the cached
 * label. The summary copies these cached values and reads the disk number through the partition.
 */
using System;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
	public class MsftVolume : MsftObject, IMsftVolume
	{
		#region Constructors

		/// <summary>
		/// The constructor is internal, so instances are only created inside this assembly.
		/// </summary>
		internal MsftVolume(IMsftStorageObjectsProvider provider, IMsftPartition partition, Int64 sizeRemaining,
			Int64 size, VolumeDriveType driveType, String id, String label)
			: base(provider)
		{
			Partition = partition;
			SizeRemaining = sizeRemaining;
			Size = size;
			VolumeDriveType = driveType;
			ObjectId = id;
			FileSystemLabel = label;
		}

		#endregion

		#region Properties

		public IMsftPartition Partition { get; private set; }
		public Int64 SizeRemaining { get; private set; }
		public Int64 Size { get; private set; }
		public VolumeDriveType VolumeDriveType { get; private set; }
		public String ObjectId { get; private set; }
		public String FileSystemLabel { get; private set; }

		#endregion

		#region Public methods

		public void Format(string label)
		{
			MsftProvider.FormatVolume(this, label);
			// The label is updated only after the provider returns, so a failed format leaves the
			// old label in place.
			FileSystemLabel = label;
		}

		public MsftVolumeSummary GetVolumeSummary()
		{
			// The size values are those captured at construction and are not refreshed after a
			// format.
			return new MsftVolumeSummary
			{
				DiskNumber = Partition.Disk.DiskNumber,
				FileSystemLabel = FileSystemLabel,
				PartitionNumber = Partition.PartitionNumber,
				Size = Size,
				SizeRemaining = SizeRemaining,
				VolumeDriveType = VolumeDriveType,
				VolumeId = ObjectId
			};
		}

		#endregion
	}
}
