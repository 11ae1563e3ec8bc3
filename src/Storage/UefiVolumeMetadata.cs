/*
 * Describes a GPT partition as a simple volume whose identity, type and display name all come from
 * the PartitionInfoGpt the constructor demands. Every casting member relies on that constructor
 * restriction. The file system is a fixed value and is not read from the disk.
 */
namespace Replay.Common.Implementation.Storage
{
   using System;
   using System.Globalization;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;

   /// <summary>
   /// The EFI system partition (or BIOS boot partition) of a GPT disk. The UEFI specification
   /// formats the EFI system partition with FAT32.
   /// </summary>
   public class UefiVolumeMetadata : SimpleVolumeMetadataBase, IUefiVolumeMetadata
   {
      #region Constants

      /// <summary>
      /// Arguments are the volume index and the disk number.
      /// </summary>
      private const string UefiPartitionNameFormat = "EFI System Partition {0} on disk {1}";

      #endregion

      #region Constructors

      public UefiVolumeMetadata(
         PartitionInfoGpt partitionInfo,
         IDiskMetadata diskMetadata,
         string deviceName,
         IDiskExtent diskExtent,
         IWin32 win32,
         uint volumeIndex)
         : base(partitionInfo, diskMetadata, deviceName, diskExtent, win32, volumeIndex)
      {
      }

      #endregion

      #region Overridden Properties

      public Guid PartitionId
      {
         // The cast cannot fail because the constructor accepts only PartitionInfoGpt.
         get { return ((PartitionInfoGpt)PartitionInfo).PartitionId; }
      }

      public override PartitionType PartitionType
      {
         // The GPT type GUID is translated so callers see an MBR-style partition type.
         get { return GptPartitionTypeConverter.ToMbrPartitionType(((PartitionInfoGpt)PartitionInfo).PartitionType); }
      }

      public override FileSystemType FileSystem
      {
         // A constant; the partition's contents are never examined.
         get { return FileSystemType.FAT32; }
      }

      protected override string PartitionHumanReadableName
      {
         get
         {
            // Example: volume index 2 on disk 0 gives "EFI System Partition 2 on disk 0"; the
            // invariant culture keeps the numbers free of locale formatting.
            return string.Format(
                CultureInfo.InvariantCulture,
                UefiPartitionNameFormat,
                VolumeIndex,
                DiskExtent.DiskNumber);
         }
      }

      #endregion
   }
}
