namespace Replay.Common.Implementation.Storage
{
   using System.Collections.Generic;
   using System.Linq;
   using Replay.Common.Contracts.Metadata.Storage;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;
   using Replay.Common.Implementation.Win32Api;

   /// <summary>
   /// A volume that is exactly one partition the system does not mount for the user (EFI system,
   /// recovery, OEM partitions). Everything is known from the partition entry and the extent of
   /// the device that holds it: the volume has no mount point, label or free space, its clusters
   /// are the disk's sectors, and it is named by its device with a readable display name.
   /// </summary>
   public abstract class SimpleVolumeMetadataBase : VolumeMetadataBase, ISimpleVolumeMetadata
   {
      #region Instance Fields

      private readonly PartitionInfo _partitionInfo;

      private readonly IDiskMetadata _diskMetadata;

      private readonly string _deviceName;

      private readonly IDiskExtent _diskExtent;

      private readonly uint _volumeIndex;

      private VolumeName _name;

      #endregion

      #region Constructors

      protected SimpleVolumeMetadataBase(
         PartitionInfo partitionInfo,
         IDiskMetadata diskMetadata,
         string deviceName,
         IDiskExtent diskExtent,
         IWin32 win32,
         uint volumeIndex)
         : base(win32)
      {
         _partitionInfo = partitionInfo;
         _diskMetadata = diskMetadata;
         _deviceName = deviceName;
         _diskExtent = diskExtent;
         _volumeIndex = volumeIndex;
      }

      #endregion

      #region Properties

      public abstract PartitionType PartitionType { get; }

      public IDiskExtent DiskExtent
      {
         get { return _diskExtent; }
      }

      public override VolumeName Name
      {
         get { return _name ?? (_name = new VolumeName(_deviceName, DisplayName)); }
      }

      public override string DeviceName
      {
         get { return _deviceName; }
      }

      public override long SerialNumber
      {
         get { return 0; }
      }

      public override string PrimaryMountPoint
      {
         get { return string.Empty; }
      }

      public override IEnumerable<string> AccessPaths
      {
         get { return Enumerable.Empty<string>(); }
      }

      public override string Label
      {
         get { return string.Empty; }
      }

      public override string DisplayName
      {
         get { return PartitionHumanReadableName; }
      }

      public override ulong Capacity
      {
         get { return _partitionInfo.PartitionLength; }
      }

      public override ulong FreeSpace
      {
         get { return 0; }
      }

      /// <summary>Without a file system known here, a cluster is one disk sector.</summary>
      public override ulong AllocationUnitSize
      {
         get { return _diskMetadata.BytesPerSector; }
      }

      public override uint VolumeIndex
      {
         get { return _volumeIndex; }
      }

      public override bool IsBoot
      {
         get { return false; }
      }

      public override bool IsSystem
      {
         get { return IsSystemVolume(); }
      }

      public override bool IsSimple
      {
         get { return true; }
      }

      public override bool IsReadOnly
      {
         get { return _diskMetadata.IsReadOnly; }
      }

      public override ICollection<IDiskMetadata> Disks
      {
         get { return new List<IDiskMetadata> { _diskMetadata }.AsReadOnly(); }
      }

      public override IVolumeDiskExtents DiskExtents
      {
         get { return new VolumeDiskExtents(new List<IDiskExtent> { _diskExtent }); }
      }

      protected PartitionInfo PartitionInfo
      {
         get { return _partitionInfo; }
      }

      /// <summary>The name shown for the volume, e.g. "Recovery Partition 3 on disk 0".</summary>
      protected abstract string PartitionHumanReadableName { get; }

      #endregion

      #region Methods

      public override ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
      {
         var mapping = new LogicalToPhysicalMapping
         {
            DiskNumber = _diskExtent.DiskNumber,
            LogicalClusterOffset = 0,
            LogicalClusterLength = _diskExtent.ExtentLength / AllocationUnitSize,
            PhysicalSectorOffset = _diskExtent.StartingOffset / _diskMetadata.BytesPerSector
         };

         var translator = new LogicalToPhysicalTranslatorSimple(Disks, new[] { mapping }, (uint)AllocationUnitSize);
         return translator.TranslateLogicalRangeToPhysical(clusterOffset, clusterLength);
      }

      protected override ulong GetRawPartitionTotalSize()
      {
         return _partitionInfo.PartitionLength;
      }

      /// <summary>
      /// An MBR partition is the system volume when it is active, a GPT one when it is the EFI
      /// system partition.
      /// </summary>
      protected virtual bool IsSystemVolume()
      {
         var mbr = _partitionInfo as PartitionInfoMbr;
         if (mbr != null)
         {
            return mbr.BootIndicator;
         }

         var gpt = _partitionInfo as PartitionInfoGpt;
         return gpt != null && gpt.PartitionType == GptPartitionType.PartitionSystem;
      }

      #endregion
   }
}
